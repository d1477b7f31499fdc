/*
 * Tests the smart-card message handling of the native router and the polling SmartCardMonitor,
 * checking what each writes into a recording script host. Router tests send JSON requests through
 * TestRouter. Their FakeNativeServices either hands out a FakeCard or keeps its throwing default,
 * and the replies are parsed back out of _page. Monitor tests call DocumentLoaded, PollAsync and
 * Invalidate by hand, and swap the _read delegate between polls to change what the readers report.
 */
using System.Text.Json.Nodes;
using LordeLia.Native;

namespace LordeLia.Tests;

public class SmartCardTests
{
    private const string AppPage = TestRouter.AppOrigin + "/patients";
    /// <summary>
    /// Collects every script from both the router and the monitor, and Posted and Last read their
    /// replies back from it.
    /// </summary>
    private readonly RecordingScriptHost _page = new();
    /// <summary>
    /// Reports one reader with no card until a test swaps in a throwing read or a card-present one.
    /// </summary>
    private Func<IReadOnlyList<SmartCardPresence>> _read = () => [new("Reader A", false)];

    [Fact]
    public async Task SessionBeginsTransmitsAndEnds()
    {
        FakeCard? card = null;
        // The factory stores the card it creates so the test can later inspect the bytes it
        // received and how often it was disposed.
        var router = TestRouter.Create(_page, new FakeNativeServices { SmartCard = reader => card = new FakeCard(reader) });
        await router.HandleMessageAsync("""{"type":"smartCardBeginSession","requestId":1,"readerName":"Reader A"}""", AppPage);
        var started = Last();
        Assert.Equal("smartCardSessionStarted", (string?)started["type"]);
        Assert.Equal("Reader A", (string?)started["readerName"]);
        // The session id cannot be predicted, so it is taken from the reply and reused by the
        // transmit and end requests.
        var id = (string)started["sessionId"]!;

        await router.HandleMessageAsync($$"""{"type":"smartCardTransmit","requestId":2,"sessionId":"{{id}}","apdu":[0,164,4,0]}""", AppPage);
        // FakeCard always answers 0x90 0x00, which serializes as the bytes 144 and 0.
        Assert.Equal("""{"type":"smartCardTransmitted","requestId":2,"bytes":[144,0]}""", Posted()[^1]);
        Assert.Equal(new byte[] { 0, 164, 4, 0 }, Assert.Single(card!.Sent));

        await router.HandleMessageAsync($$"""{"type":"smartCardEndSession","requestId":3,"sessionId":"{{id}}"}""", AppPage);
        Assert.Equal("smartCardSessionEnded", (string?)Last()["type"]);
        // Ending the session disposes the card exactly once and removes it from the router's open
        // sessions.
        Assert.Equal(1, card.Disposals);
        Assert.Equal(0, router.OpenSmartCardSessionCount);
    }

    /// <summary>
    /// Each case uses requestId 4. The first fails because the default SmartCard delegate throws
    /// "No smart card reader", and the others lack a sessionId or an APDU, or name a session that
    /// was never opened.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"smartCardBeginSession","requestId":4}""", "No smart card reader")]
    [InlineData("""{"type":"smartCardTransmit","requestId":4,"apdu":[0]}""", "sessionId")]
    [InlineData("""{"type":"smartCardTransmit","requestId":4,"sessionId":"s1"}""", "APDU")]
    [InlineData("""{"type":"smartCardTransmit","requestId":4,"sessionId":"gone","apdu":[0]}""", "not found")]
    public async Task RequestWithoutReaderSessionOrApduFails(string json, string reason)
    {
        await TestRouter.Create(_page, new FakeNativeServices()).HandleMessageAsync(json, AppPage);
        var reply = JsonNode.Parse(Assert.Single(Posted()))!;
        Assert.Equal("smartCardRequestFailed", (string?)reply["type"]);
        Assert.Equal(4, (int)reply["requestId"]!);
        Assert.Contains(reason, (string?)reply["error"]);
    }

    [Fact]
    public async Task EndingUnknownSessionStillAnswersEnded()
    {
        await TestRouter.Create(_page, new FakeNativeServices())
            .HandleMessageAsync("""{"type":"smartCardEndSession","requestId":5,"sessionId":"gone"}""", AppPage);
        // An unknown session is not an error here, and the reply echoes the given id.
        Assert.Equal("""{"type":"smartCardSessionEnded","requestId":5,"sessionId":"gone"}""", Assert.Single(Posted()));
    }

    [Fact]
    public async Task MonitorPostsPresenceOnlyWhenItChanges()
    {
        // Trace: poll 1 posts the no-card state and poll 2 sees the same list, so it posts
        // nothing. The throwing read posts nothing, and the read that follows it still matches the
        // last posted state. Only the card-present read posts again, which makes two messages in
        // all.
        var monitor = Monitor();
        monitor.DocumentLoaded(AppPage, true);
        await monitor.PollAsync();
        await monitor.PollAsync();
        _read = () => throw new InvalidOperationException("reader busy");
        await monitor.PollAsync();
        _read = () => [new("Reader A", false)];
        await monitor.PollAsync();
        _read = () => [new("Reader A", true)];
        await monitor.PollAsync();

        Assert.Equal(
            [
                """{"type":"smartCardPresence","readers":[{"name":"Reader A","cardPresent":false}]}""",
                """{"type":"smartCardPresence","readers":[{"name":"Reader A","cardPresent":true}]}""",
            ],
            Posted());
    }

    /// <summary>
    /// A successful load from a foreign origin and a failed load of the app page both leave the
    /// monitor with nowhere to post.
    /// </summary>
    [Theory]
    [InlineData("https://other.example/patients", true)]
    [InlineData(AppPage, false)]
    public async Task MonitorIgnoresOtherOriginsAndFailedLoads(string source, bool isSuccess)
    {
        var monitor = Monitor();
        monitor.DocumentLoaded(source, isSuccess);
        await monitor.PollAsync();
        Assert.Empty(_page.Scripts);
    }

    [Fact]
    public async Task MonitorTellsTheNextPageAfresh()
    {
        var monitor = Monitor();
        monitor.DocumentLoaded(AppPage, true);
        await monitor.PollAsync();
        // After Invalidate the poll adds no script. Once a new app page loads, the unchanged state
        // is posted again, so the monitor does not reuse what it told the previous page.
        monitor.Invalidate();
        await monitor.PollAsync();
        Assert.Single(_page.Scripts);

        monitor.DocumentLoaded(AppPage, true);
        await monitor.PollAsync();
        Assert.Equal(2, _page.Scripts.Count);
    }

    [Fact]
    public async Task MonitorPollsDoNotOverlap()
    {
        // The read stays pending until SetResult, so the second poll starts while the first is
        // still in flight.
        var reading = new TaskCompletionSource<IReadOnlyList<SmartCardPresence>>();
        var reads = 0;
        var monitor = new SmartCardMonitor(TestRouter.AppOrigin, () => { reads++; return reading.Task; }, _page.ExecuteScriptAsync);
        monitor.DocumentLoaded(AppPage, true);
        var first = monitor.PollAsync();
        // The overlapping poll finishes at once without calling the reader, which keeps reads at
        // 1.
        Assert.True(monitor.PollAsync().IsCompleted);
        // An empty reader list still differs from nothing posted, so the first poll posts once.
        reading.SetResult([]);
        await first;
        Assert.Equal(1, reads);
        Assert.Single(_page.Scripts);
    }

    /// <summary>
    /// Compact JSON strings make it possible to compare whole messages exactly.
    /// </summary>
    private List<string> Posted() => _page.Messages.Select(message => message.ToJsonString()).ToList();

    private JsonNode Last() => JsonNode.Parse(Posted()[^1])!;

    /// <summary>
    /// The lambda reads _read at every poll, so reassignments take effect. Task.Run turns a
    /// throwing read into a faulted task instead of a synchronous throw.
    /// </summary>
    private SmartCardMonitor Monitor() => new(TestRouter.AppOrigin, () => Task.Run(_read), _page.ExecuteScriptAsync);

    /// <summary>
    /// Records each APDU it receives and counts disposals, answering every transmit with 0x90 0x00.
    /// </summary>
    private sealed class FakeCard(string readerName) : ISmartCardSession
    {
        public List<byte[]> Sent { get; } = [];
        public int Disposals { get; private set; }
        public string ReaderName => readerName;
        public byte[] Transmit(byte[] apdu)
        {
            Sent.Add(apdu);
            return [0x90, 0x00];
        }
        public void Dispose() => Disposals++;
    }
}
