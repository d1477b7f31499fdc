/*
 * Immutable records that carry observed USB and Bluetooth device data: each USB device holds its
 * interfaces, and scan and pair results wrap Bluetooth device records.
 */
using System.Text.Json;

namespace LordeLia.Devices;

/// <summary>
/// Unless given, an interface reports zero endpoints and marks them unavailable without opening the
/// device.
/// </summary>
internal sealed record UsbInterfaceObservation(
    int Id,
    int Class,
    int Subclass,
    int Protocol,
    int EndpointCount = 0,
    bool EndpointsUnavailableWithoutOpen = true);

/// <summary>
/// Record equality compares the Interfaces list by reference, not by its items.
/// </summary>
internal sealed record UsbDeviceObservation(
    string DeviceId,
    int VendorId,
    int ProductId,
    string Name,
    string Manufacturer,
    int? DeviceClass,
    IReadOnlyList<UsbInterfaceObservation> Interfaces);

internal sealed record BluetoothDeviceObservation(
    string Address,
    string Name,
    string Transport,
    bool Paired,
    bool Connected,
    bool SeenDuringScan,
    uint? ClassOfDevice = null,
    int? Rssi = null,
    IReadOnlyList<Guid>? ServiceUuids = null);

internal sealed record BluetoothScanObservation(
    IReadOnlyList<BluetoothDeviceObservation> Devices,
    long DurationMilliseconds,
    bool Truncated);

internal sealed record BluetoothPairObservation(
    string Status,
    BluetoothDeviceObservation Device);
