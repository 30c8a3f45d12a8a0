namespace RalmeRo.App.Services.Account;

/// <summary>The request line and headers of an HTTP/1.1 request, as <see cref="LoopbackSignIn.Check"/>
/// reads them. The path is the request target without its query.</summary>
public sealed class HttpRequestHead
{
    private readonly Dictionary<string, string> _headers;

    private HttpRequestHead(string method, string path, Dictionary<string, string> headers)
    {
        Method = method;
        Path = path;
        _headers = headers;
    }

    public string Method { get; }
    public string Path { get; }

    /// <summary>The header's value (names ignore case), or null when absent.</summary>
    public string? Header(string name) => _headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>Parses the head without its closing blank line; null when it is malformed.</summary>
    public static HttpRequestHead? Parse(string head)
    {
        var lines = head.Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length != 3 || request[0].Length == 0 || request[1].Length == 0) return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) return null;
            // As in SignInBridge.ParseQuery, the first of a repeated header counts.
            headers.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        return new HttpRequestHead(request[0], request[1].Split('?', 2)[0], headers);
    }
}
