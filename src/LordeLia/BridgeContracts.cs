using System.Text.Json.Nodes;
using LordeLia.Native;

namespace LordeLia;

/// <summary>
/// Runs script in the page; the router's only way to answer it, so tests can record the replies.
/// </summary>
internal interface IScriptHost
{
    Task ExecuteScriptAsync(string script);
}

/// <summary>
/// The Windows features the router drives: badge, WNS, toasts, Bluetooth and TCP printing, smart
/// cards and analytics.
/// </summary>
internal interface INativeServices
{
    void SetBadgeCounter(int count);
    void ClearBadgeCounter();
    Task<string?> AcquireWnsChannelAsync(string azureAppId, string azureObjectId);
    Task RemoveAllNotificationsAsync();
    Task<List<BluetoothPrinterEntry>> EnumerateBluetoothPrintersForPickerAsync();
    Task PrintEscposBluetoothAsync(string mac, byte[] bytes);
    Task PrintEscposBleAsync(string mac, byte[] bytes);
    Task PrintEscposTcpAsync(string ip, int port, byte[] bytes);
    ISmartCardSession ConnectSmartCard(string readerName);
    void Identify(JsonNode? metadata);
}

/// <summary>
/// A connected card; disposing it disconnects.
/// </summary>
internal interface ISmartCardSession : IDisposable
{
    string ReaderName { get; }
    byte[] Transmit(byte[] apdu);
}

/// <summary>
/// Receives the payloads of <c>window.nativeExternalWeb.postMessage</c>.
/// </summary>
internal interface IExternalWebBridge
{
    Task HandleMessageAsync(string payload);
}

internal static class AppNotificationBridgePolicy
{
    private static readonly string[] PushMessageTypes =
    [
        "requestPushNotificationsPermission",
        "clearPushNotifications",
    ];

    /// <summary>
    /// Known message types only; the push types also need app-notification support.
    /// </summary>
    public static bool CanHandleMessage(bool supportsAppNotifications, string type)
        => NativeMessageRouter.MessageTypes.Contains(type)
            && (supportsAppNotifications || !PushMessageTypes.Contains(type));
}
