using System.Text.Json;
using System.Text.Json.Nodes;
using LordeLia.Native;

namespace LordeLia.Devices;

/// <summary>The Windows device calls the backend needs, so its rules run against a fake in tests.
/// Bluetooth addresses are BD_ADDR values; the observations carry them formatted.</summary>
internal interface IWindowsDevicePlatform
{
    Task<IReadOnlyList<UsbDeviceObservation>> ListUsbAsync(CancellationToken cancellationToken);
    /// <summary>Scans until duration passes or cancellationToken fires; Truncated is true when the
    /// scan stopped early, so the list may be incomplete.</summary>
    Task<(IReadOnlyList<BluetoothDeviceObservation> Devices, bool Truncated)> ScanBluetoothAsync(TimeSpan duration, CancellationToken cancellationToken);
    Task<BluetoothDeviceObservation?> FindBluetoothAsync(ulong address, CancellationToken cancellationToken);
    Task<BluetoothPairObservation> PairBluetoothAsync(ulong address, CancellationToken cancellationToken);
    Task<IDeviceConnection> ConnectBluetoothAsync(ulong address, CancellationToken cancellationToken);
}

[global::WinRT.WinRTExposedType(typeof(global::WinRT.JalvitiaVtableClasses.LordeLia_Devices_WindowsDeviceBackendWinRTTypeDetails))]
internal sealed class WindowsDeviceBackend(
    IWindowsDevicePlatform platform,
    IDeviceConsent consent,
    DeviceConnectionRegistry? connections,
    TimeProvider? timeProvider) : IDeviceBackend
{
    private const int DefaultScanMilliseconds = 5_000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly DeviceConnectionRegistry _connections = connections ?? new DeviceConnectionRegistry();
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    public async Task<JsonNode?> InvokeAsync(string method, JsonObject parameters, CancellationToken cancellationToken) => method switch
    {
        "usb.list" => new JsonObject { ["devices"] = Node(await platform.ListUsbAsync(cancellationToken)) },
        "bluetooth.scan" => await ScanAsync(parameters, cancellationToken),
        "bluetooth.pair" => await PairAsync(parameters, cancellationToken),
        "bluetooth.connect" => await ConnectAsync(parameters, cancellationToken),
        "connection.write" => await _connections.WriteAsync(
            Text(parameters, "connectionId"), Text(parameters, "operationId"), Base64(Text(parameters, "data")), cancellationToken),
        "connection.close" => await _connections.CloseAsync(Text(parameters, "connectionId"), cancellationToken),
        _ => throw new DeviceFailure("invalid_request"),
    };

    public void Dispose() => _connections.Dispose();

    private async Task<JsonNode?> ScanAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        var durationMs = parameters["durationMs"] is null ? DefaultScanMilliseconds : Integer(parameters, "durationMs");
        if (durationMs < 1) throw new DeviceFailure("invalid_request");
        // A longer scan could never be answered inside a request, so it is cut to the longest
        // request; the request's own token still ends it sooner.
        var duration = TimeSpan.FromMilliseconds(Math.Min(durationMs, DeviceRpc.MaximumRequestTimeoutMilliseconds));
        var started = _time.GetTimestamp();
        var (devices, truncated) = await platform.ScanBluetoothAsync(duration, cancellationToken);
        return Node(new BluetoothScanObservation(devices, (long)_time.GetElapsedTime(started).TotalMilliseconds, truncated));
    }

    private async Task<JsonNode?> PairAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        var address = await ConfirmAsync(parameters, "Pair with a Bluetooth device", "pair with", "Pair", cancellationToken);
        return Node(await platform.PairBluetoothAsync(address, cancellationToken));
    }

    private async Task<JsonNode?> ConnectAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        var address = await ConfirmAsync(parameters, "Connect to a Bluetooth device", "connect to and send data to", "Connect", cancellationToken);
        var connection = await platform.ConnectBluetoothAsync(address, cancellationToken);
        string connectionId;
        // A connection nobody will get an id for (the request ended, the registry is full or
        // disposed) is closed here instead of keeping the device's only RFCOMM channel busy.
        try { cancellationToken.ThrowIfCancellationRequested(); connectionId = _connections.Register(connection); }
        catch { connection.Dispose(); throw; }
        return new JsonObject { ["connectionId"] = connectionId };
    }

    /// <summary>The device is looked up first so the prompt shows the name the user knows it by,
    /// not only an address.</summary>
    private async Task<ulong> ConfirmAsync(JsonObject parameters, string title, string action, string acceptLabel, CancellationToken cancellationToken)
    {
        ulong address;
        try { address = BluetoothPrinter.ParseBluetoothAddress(Text(parameters, "address")); }
        catch (FormatException) { throw new DeviceFailure("invalid_request"); }
        var device = await platform.FindBluetoothAsync(address, cancellationToken) ?? throw new DeviceFailure("device_not_found");
        var name = string.IsNullOrWhiteSpace(device.Name) ? "an unnamed device" : $"\"{device.Name}\"";
        var prompt = new DeviceConsentPrompt(title, $"Allow the app to {action} {name} ({device.Address})?", acceptLabel);
        if (!await consent.ConfirmAsync(prompt, cancellationToken)) throw new DeviceFailure("permission_denied");
        return address;
    }

    private static JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, Json);

    private static string Text(JsonObject parameters, string name) =>
        parameters[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : throw new DeviceFailure("invalid_request");

    private static int Integer(JsonObject parameters, string name) =>
        parameters[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : throw new DeviceFailure("invalid_request");

    private static byte[] Base64(string data)
    {
        try { return Convert.FromBase64String(data); }
        catch (FormatException) { throw new DeviceFailure("invalid_request"); }
    }
}
