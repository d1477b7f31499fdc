using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace LordeLia.Native;

/// <summary>
/// Tells the analytics service who the signed-in user is.
/// </summary>
public static class Identify
{
    /// <summary>
    /// One shared client: a client per call would leave a socket behind for each identify.
    /// </summary>
    private static readonly HttpClient SharedHttp = new();

    /// <summary>
    /// Fire and forget: the bridge must not wait on the analytics service.
    /// </summary>
    public static void Apply(JsonNode? metadata)
    {
        _ = Task.Run(() => ApplyAsync(metadata, AppConfig.AnalyticsBaseUrl, SharedHttp));
    }

    internal static async Task ApplyAsync(JsonNode? metadata, string baseUrl, HttpClient http)
    {
        try
        {
            using var content = new StringContent(metadata?.ToJsonString() ?? "null", Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(baseUrl + "/identify", content);
        }
        catch (Exception)
        {
            // Best effort: analytics never breaks the app.
        }
    }
}
