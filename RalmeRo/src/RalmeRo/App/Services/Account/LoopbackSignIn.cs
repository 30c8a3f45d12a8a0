using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalmeRo.App.Services.Account;

/// <summary>
/// Loopback acceptor for the site-initiated sign-in. It receives the site's
/// form-encoded callback on a loopback port, answers with a fixed built-in
/// page, and knows nothing about the UI: it hands each callback to a function
/// the caller supplies.
///
/// Two parts, kept apart:
/// <list type="bullet">
///   <item><description>This class — the socket work.</description></item>
///   <item><description><see cref="SignInBridge"/> — the decisions, distinct
///     from the socket so they can be tested without it.</description></item>
/// </list>
/// </summary>
public sealed class LoopbackSignIn : IDisposable
{
    // The whole head is read before routing, so a client that never sends
    // CRLF must not be able to grow this buffer without limit.
    private const int MaxHeadBytes = 16 * 1024;

    private readonly TcpListener _listener;
    private readonly string _state;

    /// <summary>
    /// Where the page redirects after an accepted callback.
    /// </summary>
    public Uri? DoneUri { get; init; }

    /// <summary>
    /// Where the page redirects after a callback that didn't go through.
    /// </summary>
    public Uri? ErrorUri { get; init; }

    /// <summary>
    /// Whether development origins are allowed as well.
    /// </summary>
    public bool AllowDevOrigins { get; init; }

    /// <summary>
    /// Called once a callback has been validated; returns whether it is to be
    /// reported as a success.
    /// </summary>
    public required Func<SignInCallback, Task<bool>> Accept { get; init; }

    public LoopbackSignIn(string? state = null)
    {
        // Without a caller-supplied state, each instance generates its own, and every callback
        // must carry it to pass validation.
        _state = state ?? SignInBridge.NewState();

        // Port 0 lets the OS pick a free ephemeral port; the real port is read back only after
        // Start.
        _listener = new TcpListener(IPAddress.Loopback, 0);

        // Exclusive use so nothing else on the machine can take the port;
        // only supported on Windows.
        if (OperatingSystem.IsWindows())
        {
            _listener.ExclusiveAddressUse = true;
        }

        _listener.Start();
        // Callers need this port to build the callback address, so it is fixed once here and never
        // changes.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    /// <summary>The per-instance state value each callback is checked
    /// against.</summary>
    public string State => _state;

    /// <summary>
    /// Serves connections until one callback is validated and answered, or the
    /// deadline fires. Returns the result of that callback
    /// (<see langword="false"/> when it was not accepted), or
    /// <see langword="null"/> on timeout or cancellation.
    /// </summary>
    public async Task<bool?> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Linked to the caller's token, so either the caller or the timeout ends the whole wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        try
        {
            while (true)
            {
                // One connection is handled at a time and disposed before the next accept.
                using var client = await _listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false);
                // A null result means this connection produced no usable callback, so the loop
                // keeps serving; any bool ends the wait.
                if (await AcceptAsync(client, deadline.Token).ConfigureAwait(false) is { } accepted)
                {
                    return accepted;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
        finally
        {
            // Stopping here releases the port after the first answered callback, a timeout or a
            // cancellation; Dispose stops it again harmlessly.
            _listener.Stop();
        }
    }

    private async Task<bool?> AcceptAsync(TcpClient client, CancellationToken ct)
    {
        using var io = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each connection gets at most ten seconds to send its request, independent of the overall
        // deadline.
        io.CancelAfter(TimeSpan.FromSeconds(10));

        var stream = client.GetStream();

        int status;
        string? result;
        try
        {
            (status, result) = await ReadRequestAsync(stream, io.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is IOException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            // A slow or broken client only costs its own connection.
            return null;
        }

        if (result is null)
        {
            // A 404 gets its own fixed body; every other rejection gets the failure page.
            await WriteResponseAsync(stream, status, status == 404 ? Resources2.ResourceKeys.Ew() : BuiltInPage(ok: false), location: null, ct).ConfigureAwait(false);
            return null;
        }

        // Validation checks the body against this instance's state; anything that fails is
        // answered 400 and never reaches Accept.
        var callback = SignInBridge.Validate(result, _state);
        if (callback is null)
        {
            await WriteResponseAsync(stream, 400, BuiltInPage(ok: false), location: null, ct).ConfigureAwait(false);
            return null;
        }

        bool success;
        try
        {
            // An exception from Accept is reported as a failure, but a cancellation propagates and
            // ends the wait.
            success = await Accept(callback).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            success = false;
        }

        var location = success ? DoneUri : ErrorUri;

        // A redirect where there is somewhere to go; otherwise the built-in
        // page with 200 or 400.
        await WriteResponseAsync(stream,
            location is not null ? 303 : success ? 200 : 400,
            BuiltInPage(success), location, ct).ConfigureAwait(false);
        return success;
    }

    /// <summary>
    /// Reads the complete request head and the whole form body, so the
    /// response is only written once the request is complete. On an error
    /// outcome <c>status</c> carries it.
    /// </summary>
    private async Task<(int status, string? body)> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        // The worst case fits exactly: the head may take all 16384 bytes, so the body starts at
        // most at 16384, and the largest allowed body adds 8192, giving 24576.
        var buffer = new byte[MaxHeadBytes + SignInBridge.MaxBodyBytes];
        var length = 0;
        var headEnd = -1;

        // Reads are capped at MaxHeadBytes, so a head without a blank line ends as 400 instead of
        // growing further.
        while (headEnd < 0 && length < MaxHeadBytes)
        {
            // Bytes past the head that arrive in the same read already count toward the body
            // below.
            var n = await stream.ReadAsync(buffer.AsMemory(length, MaxHeadBytes - length), ct).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }

            length += n;
            headEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
        }

        if (headEnd < 0)
        {
            return (400, null);
        }

        var (status, contentLength) = Check(HttpRequestHead.Parse(Encoding.ASCII.GetString(buffer, 0, headEnd)), Port, AllowDevOrigins);
        if (status != 0)
        {
            return (status, null);
        }

        // The declared body length, read in full before answering — a close
        // with unread request data can show up as a connection reset at the
        // client.
        var bodyStart = headEnd + 4;
        // Only the remaining declared bytes are requested, so a read never goes past bodyStart +
        // contentLength.
        while (length - bodyStart < contentLength)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(length, bodyStart + contentLength - length), ct).ConfigureAwait(false);
            if (n == 0)
            {
                return (400, null);
            }

            length += n;
        }

        // Only the declared length is decoded; any extra bytes already read are ignored.
        return (0, Encoding.ASCII.GetString(buffer, bodyStart, contentLength));
    }

    /// <summary>
    /// Writes a complete HTTP/1.1 response. A client that hung up
    /// mid-answer is not our problem.
    /// </summary>
    private static async Task WriteResponseAsync(NetworkStream stream, int status, string html, Uri? location, CancellationToken ct)
    {
        // Content-Length uses the UTF-8 byte count, not the character count.
        var body = Encoding.UTF8.GetBytes(html);

        var head = new StringBuilder()
            .Append(Resources2.ResourceKeys.vd()).Append(status).Append(' ').Append(status switch
            {
                200 => Resources2.ResourceKeys.vA(),
                303 => Resources2.ResourceKeys.va(),
                403 => Resources2.ResourceKeys.vB(),
                404 => Resources2.ResourceKeys.vb(),
                405 => Resources2.ResourceKeys.vC(),
                413 => Resources2.ResourceKeys.vc(),
                _ => Resources2.ResourceKeys.vD(),
            }).Append(Resources2.ResourceKeys.lT())
            .Append(Resources2.ResourceKeys.vE())
            .Append(Resources2.ResourceKeys.ve()).Append(body.Length).Append(Resources2.ResourceKeys.lT())
            .Append(Resources2.ResourceKeys.vF())
            .Append(Resources2.ResourceKeys.vf())
            .Append(Resources2.ResourceKeys.vG())
            .Append(Resources2.ResourceKeys.vg())
            .Append(Resources2.ResourceKeys.vH());

        if (status == 405)
        {
            // Only a 405 carries this extra header.
            head.Append(Resources2.ResourceKeys.vh());
        }

        if (location is not null)
        {
            head.Append(Resources2.ResourceKeys.vI()).Append(location.AbsoluteUri).Append(Resources2.ResourceKeys.lT());
        }

        // The empty line ends the head; the body follows.
        head.Append(Resources2.ResourceKeys.lT());

        try
        {
            // The head is written as ASCII and the body as UTF-8, matching the length sent above.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct).ConfigureAwait(false);
            await stream.WriteAsync(body, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The user-facing page, and the only one. Fixed markup — nothing here
    /// depends on the client's Origin, the request target, header values, or
    /// anything from the body.
    /// </summary>
    public static string BuiltInPage(bool ok)
    {
        var mark = ok ? Resources2.ResourceKeys.ph() : Resources2.ResourceKeys.pg();
        var title = ok ? Resources2.ResourceKeys.pI() : Resources2.ResourceKeys.pH();

        return Resources2.ResourceKeys.pi()
             + mark
             + Resources2.ResourceKeys.pJ()
             + $"{Resources2.ResourceKeys.pj()}{mark}{Resources2.ResourceKeys.pK()}{title}{Resources2.ResourceKeys.pk()}";
    }

    public void Dispose() => _listener.Stop();

    // ── The acceptance check itself, in one place ────────

    /// <summary>
    /// The whole acceptance check, as a pure function from the parsed head and
    /// the per-instance port to the status to answer — side effects confined
    /// to the caller. Returns <c>(0, contentLength)</c> for a body that may be
    /// read, or <c>(status, 0)</c> for one that may not.
    /// </summary>
    public static (int Status, int ContentLength) Check(HttpRequestHead? head, int port, bool allowDevOrigins)
    {
        if (head is null)
        {
            // Null means the head could not be parsed.
            return (400, 0);
        }

        // Order sets the status: a wrong path gives 404 even with a wrong method, and host and
        // origin are checked only on the right route.
        if (head.Path != Resources2.ResourceKeys.pd())
        {
            return (404, 0);
        }
        if (head.Method != Resources2.ResourceKeys.pE())
        {
            return (405, 0);
        }

        // Host is checked against this instance's port, so a request addressed to another port is
        // refused.
        if (!SignInBridge.HostAllowed(head.Header(Resources2.ResourceKeys.iG()), port))
        {
            return (400, 0);
        }

        if (!SignInBridge.OriginAllowed(head.Header(Resources2.ResourceKeys.pe()), allowDevOrigins))
        {
            return (403, 0);
        }

        // Form-encoded content only, and a body with a declared length
        if (!SignInBridge.IsFormContentType(head.Header(Resources2.ResourceKeys.pF()))
            || head.Header(Resources2.ResourceKeys.pf()) is not null)
        {
            return (400, 0);
        }

        // a body longer than the buffer holds can't be a valid callback
        if (!int.TryParse(head.Header(Resources2.ResourceKeys.pG()), NumberStyles.None, CultureInfo.InvariantCulture, out var contentLength)
            || contentLength <= 0)
        {
            return (400, 0);
        }

        // The 8192 limit matches the body room reserved in the read buffer; 8193 gets 413.
        return contentLength <= SignInBridge.MaxBodyBytes ? (0, contentLength) : (413, 0);
    }
}
