/*
 * Runs an ExternalWebHost behind a NativeMessageRouter and checks the externalWeb protocol:
 * configuration, opening a URL in the external browser, the loopback callback, cancel, timeout and
 * launch errors. StartAsync builds both, sends a configuration request and keeps the returned
 * loopback callbackBaseUrl, which every later open uses for its callbackUrl. Messages go in with
 * the payload itself serialized as a JSON string, and responses come back as scripts that
 * RecordingScriptHost keeps and Delivered parses. The launcher records each URI in _launched and
 * then defers to _launch, which a test may replace before StartAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LordeLia.Tests;

public sealed class ExternalWebTests : IDisposable
{
    private const string Id = "0123456789abcdef0123456789abcdef";
    private const string OtherId = "fedcba9876543210fedcba9876543210";
    /// <summary>
    /// The only fixed callback URL given to the host; the configuration reply echoes it.
    /// </summary>
    private const string Fixed = "https://app.jalvitia.example/signed-in";
    private readonly RecordingScriptHost _host = new();
    private readonly List<Uri> _launched = [];
    private Func<Uri, Task<bool>> _launch = _ => Task.FromResult(true);
    private ExternalWebHost? _web;
    private NativeMessageRouter? _router;
    private string _base = "";

    /// <summary>
    /// _web is null when StartAsync never ran.
    /// </summary>
    public void Dispose() => _web?.Dispose();

    private async Task StartAsync(string appOrigin = TestRouter.AppOrigin)
    {
        // The third argument shows up as callbackScheme in the configuration reply.
        _web = new ExternalWebHost(_host, uri => { _launched.Add(uri); return _launch(uri); }, "com.test.external", [Fixed], appOrigin);
        _router = TestRouter.Create(_host, new FakeNativeServices(), externalWeb: _web);
        await SendAsync(new { action = "configuration", requestId = OtherId });
        // At this point the configuration reply is the only message delivered.
        _base = (string)Delivered().Single()["callbackBaseUrl"]!;
    }

    /// <summary>
    /// The default source is a page on the app origin; tests pass another source to check that such
    /// messages are ignored.
    /// </summary>
    private Task SendAsync(object payload, string source = TestRouter.AppOrigin + "/page") =>
        _router!.HandleMessageAsync(JsonSerializer.Serialize(new { type = "externalWeb", payload = JsonSerializer.Serialize(payload) }), source);

    private Task OpenAsync(string id, int timeoutMs = 5000, string url = "https://login.example/authorize?x=1") =>
        SendAsync(new { action = "open", requestId = id, url, callbackUrl = $"{_base}/callback/{id}", timeoutMs });

    // The page gets each response as a JSON string in {data: ...}.
    private List<JsonNode> Delivered()
    {
        // Timeouts and loopback callbacks can deliver scripts while the test reads, so the list is
        // read under a lock.
        lock (_host.Scripts)
        {
            return _host.Scripts.Where(script => script.Contains("({data:")).Select(script =>
            {
                // Takes the text between "({data:" and "});}catch", a JSON string literal;
                // deserializing it gives the response JSON, which is then parsed.
                var start = script.IndexOf("({data:", StringComparison.Ordinal) + "({data:".Length;
                var literal = script[start..script.IndexOf("});}catch", StringComparison.Ordinal)];
                return JsonNode.Parse(JsonSerializer.Deserialize<string>(literal)!)!;
            }).ToList();
        }
    }

    /// <summary>
    /// Returns the most recent response with that status, or null if none came.
    /// </summary>
    private JsonNode? Last(string status) => Delivered().LastOrDefault(message => (string?)message["status"] == status);

    [Fact]
    public async Task ConfigurationListsFixedCallbacksAndLoopbackBase()
    {
        await StartAsync();

        var configuration = Last("configuration")!;
        Assert.Equal(OtherId, (string?)configuration["requestId"]);
        Assert.Equal("com.test.external", (string?)configuration["callbackScheme"]);
        Assert.Equal([Fixed], configuration["fixedCallbackUrls"]!.AsArray().Select(url => (string?)url));
        // The base is a loopback address with a port and no trailing slash.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+$", _base);
    }

    [Fact]
    public async Task LoopbackCallbackAfterOpenIsDeliveredAndBrowserIsSentBack()
    {
        await StartAsync();
        await OpenAsync(Id);
        Assert.Equal("https://login.example/authorize?x=1", Assert.Single(_launched).AbsoluteUri);

        // UseProxy is off so the request goes straight to the loopback listener.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        // Hitting the callback address delivers a callback response carrying the full URL, query
        // included, and the browser gets a page telling the user to go back.
        var page = await http.GetAsync($"{_base}/callback/{Id}?code=42");

        Assert.True(page.IsSuccessStatusCode);
        Assert.Contains("go back to the app", await page.Content.ReadAsStringAsync());
        var callback = Last("callback")!;
        Assert.Equal(Id, (string?)callback["requestId"]);
        Assert.Equal($"{_base}/callback/{Id}?code=42", (string?)callback["url"]);
        // The request is finished, so the same address is no longer taken.
        Assert.Equal(404, (int)(await http.GetAsync($"{_base}/callback/{Id}?code=42")).StatusCode);
        // The refused second hit delivered nothing, so exactly one callback was delivered.
        Assert.Single(Delivered(), message => (string?)message["status"] == "callback");
    }

    [Fact]
    public async Task CancelFinishesThePendingRequest()
    {
        await StartAsync();
        await OpenAsync(Id);
        await SendAsync(new { action = "cancel", requestId = Id });

        Assert.Equal(Id, (string?)Last("cancelled")?["requestId"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TimeoutIsDeliveredUnlessInvalidated(bool invalidate)
    {
        await StartAsync();
        // A 150 ms timeout; the invalidated case reopens the same id with the default 5000 ms.
        await OpenAsync(Id, timeoutMs: 150);
        if (invalidate)
        {
            // Invalidate frees the id; the old timer must not expire its reuse.
            _web!.Invalidate();
            await OpenAsync(Id);
        }

        // Polls every 25 ms for up to 3 s for a timeout; in the invalidated case it stops after
        // 400 ms, well after the old 150 ms timer would have fired.
        for (var waited = 0; waited < 3000 && Last("timeout") is null && (!invalidate || waited < 400); waited += 25)
        {
            await Task.Delay(25);
        }

        Assert.Equal(invalidate ? null : Id, (string?)Last("timeout")?["requestId"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FailedLaunchDeliversError(bool throws)
    {
        // The launcher either throws or reports failure; both must give the same error, and the
        // callback address must not be accepted afterwards.
        _launch = _ => throws ? throw new InvalidOperationException("no browser") : Task.FromResult(false);
        await StartAsync();
        await OpenAsync(Id);

        var error = Last("error")!;
        Assert.Equal(Id, (string?)error["requestId"]);
        Assert.Equal("Could not open external browser", (string?)error["error"]);
        Assert.False(_web!.Accept($"{_base}/callback/{Id}"));
    }

    [Fact]
    public async Task MessageFromAnotherOriginIsIgnored()
    {
        await StartAsync();
        await SendAsync(new { action = "open", requestId = Id, url = "https://login.example/", callbackUrl = $"{_base}/callback/{Id}", timeoutMs = 5000 }, "https://other.example/page");

        Assert.Empty(_launched);
        // Only the configuration script was run.
        Assert.Single(_host.Scripts);
    }

    [Fact]
    public async Task SecondOpenWhilePendingIsRefused()
    {
        await StartAsync();
        await OpenAsync(Id);
        // A second open while one is pending gets an error for the new id, no browser launch, and
        // the first callback address stays accepted.
        await OpenAsync(OtherId);

        Assert.Single(_launched);
        Assert.Equal(OtherId, (string?)Last("error")?["requestId"]);
        Assert.True(_web!.Accept($"{_base}/callback/{Id}"));
    }

    [Fact]
    public async Task PlainHttpAppOriginMayOpenItsOwnPages()
    {
        // An app origin on plain http may open its own http pages.
        await StartAsync("http://localhost:3000");
        await OpenAsync(Id, url: "http://localhost:3000/login");

        Assert.Equal("http://localhost:3000/login", Assert.Single(_launched).AbsoluteUri);
    }
}
