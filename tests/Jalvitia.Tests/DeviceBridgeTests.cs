/*
 * Drives a DeviceBridgeSession with JSON device.request messages and checks the JSON results it
 * posts back. A single Fake plays the Windows device platform, the consent prompt, the result host
 * and the clock, so each test reads what was called, prompted and posted from its lists. Call
 * sends a request with a fresh request id from a page under the accepted origin, then returns the
 * last posted result after checking that it carries the same id. Tests cover USB listing,
 * Bluetooth scan, pair and connect, connection writes and limits, request validation, timeouts and
 * origin checks.
 */
using System.Text.Json.Nodes;
using LordeLia.Devices;

namespace LordeLia.Tests;

public sealed class DeviceBridgeTests
{
    /// <summary>
    /// Mac is the one address the Fake knows: FindBluetoothAsync matches its numeric form,
    /// 0x0011223344AA.
    /// </summary>
    const string Origin = "https://app.jalvitia.example", Mac = "00:11:22:33:44:AA";
    readonly Fake _fake = new();
    readonly DeviceBridgeSession _session;
    /// <summary>
    /// Request pre-increments this, so ids run request-0000000001, request-0000000002, and Call can
    /// rebuild the id of the request it just sent.
    /// </summary>
    int _sent;

    /// <summary>
    /// The session gets the accepted origin, the Fake as the place results are posted, and a
    /// factory that builds a WindowsDeviceBackend over the Fake.
    /// </summary>
    public DeviceBridgeTests() => _session = new(Origin, _fake, () => new WindowsDeviceBackend(_fake, _fake, null, _fake));

    /// <summary>
    /// A null parameters object becomes an empty object, and a null timeoutMs is still written, as
    /// a JSON null.
    /// </summary>
    string Request(string method, JsonObject? parameters, int? timeoutMs = null, int version = 1) => new JsonObject
    {
        ["type"] = "device.request", ["version"] = version, ["requestId"] = $"request-{++_sent:D10}",
        ["sessionId"] = "session-0123456789", ["method"] = method, ["params"] = parameters ?? new JsonObject(), ["timeoutMs"] = timeoutMs,
    }.ToJsonString();

    async Task<JsonNode> Call(string method, JsonObject? parameters = null, int? timeoutMs = null, int version = 1)
    {
        // HandleMessageAsync must report the message as consumed; the source is a page under the
        // accepted origin.
        Assert.True(await _session.HandleMessageAsync(Request(method, parameters, timeoutMs, version), Origin + "/page"));
        // The result of this request is taken as the last one posted.
        var result = JsonNode.Parse(_fake.Results[^1])!;
        Assert.Equal($"request-{_sent:D10}", (string?)result["requestId"]);
        return result;
    }

    /// <summary>
    /// Successful results have no error object, so this returns null for them.
    /// </summary>
    static string? Code(JsonNode result) => (string?)result["error"]?["code"];

    [Fact]
    public async Task ListsUsbScansAndPairsThroughTheBridge()
    {
        // The Fake's one USB device has an id with VID_0403 and a compatible id with Class_07, and
        // the result is expected to carry them as vendorId 0x0403 and interface class 7.
        var usb = (await Call("usb.list"))["value"]!["devices"]![0]!;
        Assert.Equal(0x0403, (int)usb["vendorId"]!);
        Assert.Equal(7, (int)usb["interfaces"]![0]!["class"]!);

        // The requested 200 ms reaches the platform, but durationMilliseconds reports the measured
        // time: the Fake's clock jumps 1234 ticks at 1000 ticks per second during the scan, giving
        // 1234.
        var scan = (await Call("bluetooth.scan", new() { ["durationMs"] = 200 }))["value"]!;
        Assert.Equal(TimeSpan.FromMilliseconds(200), _fake.ScanDuration);
        Assert.Equal(1234, (long)scan["durationMilliseconds"]!);
        Assert.True((bool)scan["truncated"]!);
        Assert.Equal(Mac, (string?)scan["devices"]![0]!["address"]);

        // A dash-separated, lower-case address must still resolve to the known device; pairing
        // shows exactly one consent prompt naming the device.
        var pair = (await Call("bluetooth.pair", new() { ["address"] = "00-11-22-33-44-aa" }))["value"]!;
        Assert.Equal("paired", (string?)pair["status"]);
        Assert.True((bool)pair["device"]!["paired"]!);
        Assert.Contains("Printer", Assert.Single(_fake.Prompts).Message);
    }

    /// <summary>
    /// A missing duration becomes 5000 ms, and 999999 ms is capped at 120000 ms.
    /// </summary>
    [Theory]
    [InlineData(null, 5000)]
    [InlineData(999_999, 120_000)]
    public async Task ScanDefaultsAndCapsItsDuration(int? durationMs, int expected)
    {
        Assert.True((bool)(await Call("bluetooth.scan", new() { ["durationMs"] = durationMs }))["ok"]!);
        Assert.Equal(TimeSpan.FromMilliseconds(expected), _fake.ScanDuration);
    }

    [Fact]
    public async Task ConnectionWritesEachOperationOnceAndCloses()
    {
        var id = (string)(await Call("bluetooth.connect", new() { ["address"] = Mac }))["value"]!["connectionId"]!;
        // Both writes reuse the same operationId; "AQID" is expected to arrive as the bytes 1, 2,
        // 3.
        JsonObject Write() => new() { ["connectionId"] = id, ["operationId"] = "operation-0000001", ["data"] = "AQID" };
        var first = await Call("connection.write", Write());
        var replay = await Call("connection.write", Write());
        Assert.Equal("written", (string?)first["value"]!["status"]);
        // The repeated write returns the first write's value unchanged, and the device sees a
        // single write.
        Assert.Equal(first["value"]!.ToJsonString(), replay["value"]!.ToJsonString());
        var connection = Assert.Single(_fake.Connections);
        Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(connection.Writes));

        // Closing answers "closed" and disposes the platform connection.
        Assert.Equal("closed", (string?)(await Call("connection.close", new() { ["connectionId"] = id }))["value"]!["status"]);
        Assert.True(connection.Disposed);
    }

    [Fact]
    public async Task ConnectionTheRegistryRefusesIsClosed()
    {
        // Fills the registry to its limit; the next connect reaches the platform, is refused as
        // busy, and only that newest connection is disposed.
        for (var i = 0; i < DeviceConnectionRegistry.MaximumConnections; i++) await Call("bluetooth.connect", new() { ["address"] = Mac });
        Assert.Equal("busy", Code(await Call("bluetooth.connect", new() { ["address"] = Mac })));
        Assert.True(_fake.Connections[^1].Disposed);
        Assert.False(_fake.Connections[0].Disposed);
    }

    [Theory]
    [InlineData("bluetooth.pair", Mac, false, "permission_denied")]
    [InlineData("bluetooth.connect", Mac, false, "permission_denied")]
    [InlineData("bluetooth.connect", "00:00:00:00:00:01", true, "device_not_found")]
    public async Task PairAndConnectNeedAKnownDeviceAndConsent(string method, string address, bool accept, string code)
    {
        // A refused prompt gives permission_denied after one prompt; an unknown address gives
        // device_not_found with no prompt. In no case does pair or connect reach the platform.
        _fake.Accept = accept;
        Assert.Equal(code, Code(await Call(method, new() { ["address"] = address })));
        Assert.Equal(accept ? 0 : 1, _fake.Prompts.Count);
        Assert.Empty(_fake.Calls);
    }

    /// <summary>
    /// Rejected cases: an unknown method, version 2, a non-string or non-address address, a
    /// non-number or zero duration, and data that is not base64. None may reach the platform or
    /// prompt.
    /// </summary>
    [Theory]
    [InlineData("usb.erase", "{}", 1)]
    [InlineData("usb.list", "{}", 2)]
    [InlineData("bluetooth.pair", """{"address":5}""", 1)]
    [InlineData("bluetooth.connect", """{"address":"printer"}""", 1)]
    [InlineData("bluetooth.scan", """{"durationMs":"long"}""", 1)]
    [InlineData("bluetooth.scan", """{"durationMs":0}""", 1)]
    [InlineData("connection.write", """{"connectionId":"connection-000001","operationId":"operation-000001","data":"**"}""", 1)]
    public async Task BadRequestsAreInvalid(string method, string parameters, int version)
    {
        Assert.Equal("invalid_request", Code(await Call(method, JsonNode.Parse(parameters)!.AsObject(), version: version)));
        Assert.Empty(_fake.Calls);
        Assert.Empty(_fake.Prompts);
    }

    [Fact]
    public async Task BackendOutlastingTheRequestTimesOut()
    {
        // With Hang set, listing waits until its token is cancelled, so the 50 ms request timeout
        // must produce the timeout code.
        _fake.Hang = true;
        Assert.Equal("timeout", Code(await Call("usb.list", timeoutMs: 50)));
    }

    [Fact]
    public async Task OtherOriginIsConsumedButNotAnswered()
    {
        // A message from another origin is still reported as consumed, but nothing is posted and
        // the platform is not called.
        Assert.True(await _session.HandleMessageAsync(Request("usb.list", null), "https://other.example/page"));
        Assert.Empty(_fake.Results);
        Assert.Empty(_fake.Calls);
    }

    /// <summary>Platform, consent, result host and clock in one; a scan takes 1234 ms on its clock.</summary>
    sealed class Fake : TimeProvider, IWindowsDevicePlatform, IDeviceConsent, IDeviceResultHost
    {
        /// <summary>
        /// Paired starts false here; PairBluetoothAsync returns a copy with Paired set to true.
        /// </summary>
        static readonly BluetoothDeviceObservation Printer = new(Mac, "Printer", "classic", false, false, true);
        /// <summary>
        /// Calls records only USB listing, pairing and connecting; lookups and scans are not
        /// recorded, so an empty Calls still allows them.
        /// </summary>
        public readonly List<string> Results = [], Calls = [];
        public readonly List<DeviceConsentPrompt> Prompts = [];
        public readonly List<Connection> Connections = [];
        public bool Accept = true, Hang;
        public TimeSpan ScanDuration;
        long _now;

        /// <summary>
        /// At 1000 ticks per second one tick is one millisecond; _now moves only when a scan runs.
        /// </summary>
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => _now;

        public async Task<IReadOnlyList<UsbDeviceObservation>> ListUsbAsync(CancellationToken token)
        {
            Calls.Add("usb");
            // Task.Delay with an infinite wait ends only by cancellation, which makes the call
            // throw.
            if (Hang) await Task.Delay(Timeout.Infinite, token);
            return [WindowsUsbDescriptor.Create(@"USB\VID_0403&PID_6001\A1", [], [@"USB\Class_07&SubClass_01&Prot_02"], "Label printer", null, null)!];
        }

        public Task<(IReadOnlyList<BluetoothDeviceObservation> Devices, bool Truncated)> ScanBluetoothAsync(TimeSpan duration, CancellationToken token)
        {
            ScanDuration = duration;
            _now += 1234;
            return Task.FromResult<(IReadOnlyList<BluetoothDeviceObservation>, bool)>(([Printer], true));
        }

        public Task<BluetoothDeviceObservation?> FindBluetoothAsync(ulong address, CancellationToken token) =>
            Task.FromResult(address == 0x0011223344AA ? Printer : null);

        public Task<BluetoothPairObservation> PairBluetoothAsync(ulong address, CancellationToken token)
        {
            Calls.Add("pair");
            return Task.FromResult(new BluetoothPairObservation("paired", Printer with { Paired = true }));
        }

        public Task<IDeviceConnection> ConnectBluetoothAsync(ulong address, CancellationToken token)
        {
            Calls.Add("connect");
            // Each connect adds a new Connection, so tests can inspect the writes and disposal of
            // each one.
            Connections.Add(new());
            return Task.FromResult<IDeviceConnection>(Connections[^1]);
        }

        public Task<bool> ConfirmAsync(DeviceConsentPrompt prompt, CancellationToken token)
        {
            Prompts.Add(prompt);
            return Task.FromResult(Accept);
        }

        public Task PostResultAsync(string result, string expectedOrigin)
        {
            Results.Add(result);
            return Task.CompletedTask;
        }
    }

    sealed class Connection : IDeviceConnection
    {
        public readonly List<byte[]> Writes = [];
        public bool Disposed;
        public Task WriteAsync(byte[] bytes, CancellationToken token) { Writes.Add(bytes); return Task.CompletedTask; }
        public void Dispose() => Disposed = true;
    }
}
