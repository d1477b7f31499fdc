/*
 * Test doubles shared by the router and monitor tests. RecordingScriptHost keeps every executed
 * script and parses the message payload back out of each one. FakeNativeServices records
 * side-effect calls as strings in Calls, and forwards the remaining calls to settable delegates
 * with harmless defaults. TestRouter builds a NativeMessageRouter with defaults for every optional
 * dependency and the shared app origin.
 */
using System.Text.Json.Nodes;
using LordeLia.Native;

namespace LordeLia.Tests;

/// <summary>Records every script the router runs and reads back the messages it delivered.</summary>
internal sealed class RecordingScriptHost : IScriptHost
{
    public List<string> Scripts { get; } = [];

    public Task ExecuteScriptAsync(string script)
    {
        // The list is locked here and in Messages, so a script added from another thread cannot
        // interleave with a read.
        lock (Scripts) Scripts.Add(script);
        return Task.CompletedTask;
    }

    /// <summary>The JSON each <c>onReceiveMessage(...)</c> delivery carried, in order.</summary>
    public List<JsonNode> Messages
    {
        get
        {
            lock (Scripts)
            {
                return Scripts.Select(script =>
                {
                    // The JSON argument is the text between the opening call and the closing
                    // marker "); } } catch". The getter therefore expects every recorded script to
                    // be a message delivery in that shape.
                    var start = script.IndexOf("onReceiveMessage(", StringComparison.Ordinal) + "onReceiveMessage(".Length;
                    return JsonNode.Parse(script[start..script.IndexOf("); } } catch", StringComparison.Ordinal)])!;
                }).ToList();
            }
        }
    }
}

/// <summary>An <see cref="INativeServices"/> whose every call is recorded or answered by a delegate.</summary>
internal sealed class FakeNativeServices : INativeServices
{
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Tests replace these delegates to change results or throw. The defaults give a fixed channel
    /// URL, no Bluetooth printers and prints that succeed.
    /// </summary>
    public Func<Task<string?>> AcquireWnsChannel { get; set; } = () => Task.FromResult<string?>("https://wns.invalid/channel");
    public Func<Task<List<BluetoothPrinterEntry>>> BluetoothPrinters { get; set; } = () => Task.FromResult(new List<BluetoothPrinterEntry>());
    /// <summary>
    /// Throws the message that the failing-request test matches on when no reader factory is set.
    /// </summary>
    public Func<string, ISmartCardSession> SmartCard { get; set; } = _ => throw new InvalidOperationException("No smart card reader");
    public Func<string, int, byte[], Task> PrintTcp { get; set; } = (_, _, _) => Task.CompletedTask;
    public Func<string, byte[], Task> PrintBluetooth { get; set; } = (_, _) => Task.CompletedTask;
    public Func<string, byte[], Task> PrintBle { get; set; } = (_, _) => Task.CompletedTask;

    /// <summary>
    /// Badge, toast and identify calls go into Calls as strings such as "badge:3" or "toasts:clear"
    /// for assertions.
    /// </summary>
    public void SetBadgeCounter(int count) => Calls.Add($"badge:{count}");
    public void ClearBadgeCounter() => Calls.Add("badge:clear");
    /// <summary>
    /// Both ids are ignored, and the result comes only from the delegate.
    /// </summary>
    public Task<string?> AcquireWnsChannelAsync(string azureAppId, string azureObjectId) => AcquireWnsChannel();
    public Task RemoveAllNotificationsAsync() { Calls.Add("toasts:clear"); return Task.CompletedTask; }
    public Task<List<BluetoothPrinterEntry>> EnumerateBluetoothPrintersForPickerAsync() => BluetoothPrinters();
    public Task PrintEscposBluetoothAsync(string mac, byte[] bytes) => PrintBluetooth(mac, bytes);
    public Task PrintEscposBleAsync(string mac, byte[] bytes) => PrintBle(mac, bytes);
    public Task PrintEscposTcpAsync(string ip, int port, byte[] bytes) => PrintTcp(ip, port, bytes);
    public ISmartCardSession ConnectSmartCard(string readerName) => SmartCard(readerName);
    /// <summary>
    /// Null metadata records "identify:" with nothing after the colon.
    /// </summary>
    public void Identify(JsonNode? metadata) => Calls.Add("identify:" + metadata?.ToJsonString());
}

internal static class TestRouter
{
    public const string AppOrigin = "https://app.jalvitia.example";

    /// <summary>
    /// A null optional argument falls back to a fresh default. The options always carry AppOrigin,
    /// the same origin the app page in the tests uses, so its messages pass the router's origin
    /// check.
    /// </summary>
    public static NativeMessageRouter Create(
        IScriptHost host,
        INativeServices services,
        ThermalPrinter.IUsbPrinterApi? usbPrinters = null,
        PendingNotificationPathState? state = null,
        IExternalWebBridge? externalWeb = null,
        bool supportsAppNotifications = true)
        => new(
            host,
            services,
            usbPrinters ?? new ThermalPrinter.DefaultUsbPrinterApi(),
            state ?? new PendingNotificationPathState(),
            new NativeBridgeOptions(supportsAppNotifications, "", "", NativeBridgeOptions.DefaultPushEnvironment, AppOrigin),
            externalWeb);
}
