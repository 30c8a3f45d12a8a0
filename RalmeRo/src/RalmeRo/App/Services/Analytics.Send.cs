using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace RalmeRo.App.Services;

/// <summary>The sending half: the queue goes to the GA4 Measurement Protocol endpoint.</summary>
public static partial class Analytics
{
    public const string CrashEvent = "app_crash";
    public const string PCrashProcess = "crash_process";
    public const string PCrashKind = "crash_kind";
    public const string PCrashWhere = "crash_where";

    public static class Events
    {
        public const string ShareInvoked = "share";
    }

    public static class P
    {
        public const string Source = "source";
    }

    /// <summary>
    /// Sends what is queued, MaxEventsPerRequest events a request, with the user properties.
    /// True when all of it was accepted; events of a request that failed are dropped. Without a
    /// measurement id and API secret nothing is sent.
    /// </summary>
    public static async Task<bool> FlushAsync()
    {
        if (!IsEnabled) return false;
        List<JsonObject> events;
        JsonObject properties = [];
        lock (Gate)
        {
            events = [.. Queue];
            Queue.Clear();
            foreach (var (name, value) in UserProperties)
                properties[name] = new JsonObject { ["value"] = value };
        }
        var uri = $"{Endpoint}?measurement_id={Uri.EscapeDataString(MeasurementId)}&api_secret={Uri.EscapeDataString(ApiSecret)}";
        var sent = true;
        foreach (var batch in events.Chunk(MaxEventsPerRequest))
        {
            var body = new JsonObject
            {
                ["client_id"] = s_clientId,
                ["user_properties"] = properties.DeepClone(),
                ["events"] = new JsonArray(batch),
            };
            try
            {
                using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using var reply = await Http.PostAsync(uri, content).ConfigureAwait(false);
                sent &= reply.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                sent = false;
            }
        }
        return sent;
    }
}
