/*
 * Checks that Identify.ApplyAsync posts the given JSON unchanged as application/json to /identify
 * under a base URL, using a local HttpListener, and that an unreachable service does not make it
 * throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LordeLia.Native;

namespace LordeLia.Tests;

public class IdentifyTests
{
    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read and then released when the
    /// probe is disposed.
    /// </summary>
    static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    [Fact]
    public async Task IdentifyPostsTheMetadataToTheAnalyticsService()
    {
        var baseUrl = $"http://127.0.0.1:{FreePort()}";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        using var http = new HttpClient();
        // The post starts before the listener accepts and is awaited only after the response is
        // closed.
        var post = Identify.ApplyAsync(JsonNode.Parse("""{"userId":"u-7","practice":"North"}"""), baseUrl, http);
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.Close();
        await post;
        Assert.Equal("POST /identify", $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}");
        Assert.StartsWith("application/json", context.Request.ContentType);
        Assert.Equal("""{"userId":"u-7","practice":"North"}""", body);
    }

    [Fact]
    public async Task UnreachableAnalyticsServiceIsSwallowed()
    {
        using var http = new HttpClient();
        // Nothing listens on this port; the test passes as long as ApplyAsync completes without
        // throwing.
        await Identify.ApplyAsync(JsonNode.Parse("{}"), $"http://127.0.0.1:{FreePort()}", http);
    }
}
