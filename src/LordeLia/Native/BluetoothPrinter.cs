/*
 * Finds paired Bluetooth thermal printers for a picker and sends raw ESC/POS bytes to one of them,
 * either over an RFCOMM serial-port socket or over BLE GATT writes. Discovery runs Classic first
 * and then BLE, and merges the results by MAC so a printer seen on both transports shows once, as
 * Classic. Both print paths validate the request, resolve the device by its 48-bit address, pick a
 * transport endpoint and write the bytes, turning each failure stage into an
 * InvalidOperationException with a user-facing message. Every radio call goes through
 * IBluetoothRadio, whose default WinRT adapter wraps the Windows device objects and owns their
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace LordeLia.Native;

/// <summary>
/// Bluetooth ESC/POS printing on Windows.
///
/// Classic printers are written through the Serial Port Profile (RFCOMM); BLE
/// printers are written through a writable GATT characteristic. Picker entries are
/// <c>{ name, mac: "XX:XX:XX:XX:XX:XX", transport: "CLASSIC" | "BLE" }</c>, and
/// Classic wins per MAC.
///
/// The radio calls sit behind <see cref="IBluetoothRadio"/> so that selection,
/// chunking, address formatting and error mapping can run against fakes.
/// </summary>
public static class BluetoothPrinter
{
    /// <summary>
    /// Largest payload written per BLE characteristic write.
    /// </summary>
    internal const int BLE_WRITE_CHUNK_BYTES = 20;

    /// <summary>
    /// Well-known service UUIDs that identify a BLE thermal printer.
    /// </summary>
    internal static readonly Guid[] BLE_PRINTER_SERVICE_HINTS =
    {
        Guid.Parse("000018F0-0000-1000-8000-00805F9B34FB"),
        Guid.Parse("49535343-FE7D-4AE5-8FA9-9FAFD205E455"),
        Guid.Parse("0000FFE0-0000-1000-8000-00805F9B34FB"),
        Guid.Parse("0000FFF0-0000-1000-8000-00805F9B34FB"),
        Guid.Parse("0000FF00-0000-1000-8000-00805F9B34FB"),
        Guid.Parse("6E400001-B5A3-F393-E0A9-E50E24DCCA9E"),
    };

    /// <summary>
    /// Name fragments that identify a thermal printer which advertises none of the
    /// service UUIDs above, so the BLE scan falls back to the name.
    /// </summary>
    internal static readonly Regex PRINTER_NAME_HINT_REGEX = new(
        @"\b(BT[\-_ ]?\d+|HOIN|PT[\-_ ]?\d+|T58|BluetoothPrinter|Bluetooth\s+Printer|Printer)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One shared adapter serves every public overload; WinRtBluetoothRadio has no fields, so calls
    /// share no state through it.
    /// </summary>
    private static readonly IBluetoothRadio DefaultRadio = new WinRtBluetoothRadio();

    /// <summary>
    /// POS-printer picker: Classic SPP printers plus non-duplicate BLE printers.
    /// Fails only when both discoveries fail.
    /// </summary>
    public static Task<List<BluetoothPrinterEntry>> EnumerateBluetoothPrintersForPickerAsync()
    {
        return EnumerateBluetoothPrintersForPickerAsync(DefaultRadio);
    }

    /// <summary>
    /// The two discoveries run one after the other, Classic first, so when both fail failures[0] is
    /// the Classic exception and becomes the inner exception. When only one fails, its exception is
    /// dropped and the other transport's list is returned alone, possibly empty.
    /// </summary>
    internal static async Task<List<BluetoothPrinterEntry>> EnumerateBluetoothPrintersForPickerAsync(IBluetoothRadio radio)
    {
        var failures = new List<Exception>();
        var classic = await DiscoverOrNullAsync(() => EnumerateClassicSppPrintersForPickerAsync(radio), failures);
        var ble = await DiscoverOrNullAsync(() => EnumerateBlePrintersForPickerAsync(radio), failures);

        if (classic == null && ble == null)
        {
            throw new InvalidOperationException(
                $"Bluetooth printer discovery is unavailable on this PC: {DescribeFailure(failures[0])}",
                failures[0]);
        }

        return MergePickerEntries(classic ?? new List<BluetoothPrinterEntry>(), ble ?? new List<BluetoothPrinterEntry>());
    }

    /// <summary>
    /// Because discover() is invoked inside the try, an exception thrown synchronously before the
    /// first await is caught and recorded the same way as a faulted task.
    /// </summary>
    private static async Task<List<BluetoothPrinterEntry>?> DiscoverOrNullAsync(
        Func<Task<List<BluetoothPrinterEntry>>> discover,
        List<Exception> failures)
    {
        try
        {
            return await discover();
        }
        catch (Exception exception)
        {
            failures.Add(exception);
            return null;
        }
    }

    /// <summary>
    /// Classic wins per MAC; BLE adds non-duplicate entries. Sorted by name so the
    /// picker reads predictably regardless of transport order.
    /// </summary>
    internal static List<BluetoothPrinterEntry> MergePickerEntries(
        IReadOnlyList<BluetoothPrinterEntry> classic,
        IReadOnlyList<BluetoothPrinterEntry> ble)
    {
        // Only Classic MACs go into the set, so two BLE entries with the same MAC are both kept.
        // The comparer ignores case, although both sources already produce upper-case MACs.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in classic)
        {
            seen.Add(entry.Mac);
        }

        var merged = new List<BluetoothPrinterEntry>(classic);
        foreach (var entry in ble)
        {
            if (!seen.Contains(entry.Mac))
            {
                merged.Add(entry);
            }
        }

        // List.Sort is not stable, so entries with names that differ only in case may come out in
        // either order.
        merged.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        return merged;
    }

    /// <summary>
    /// Lists every paired Bluetooth Classic device that advertises the RFCOMM Serial
    /// Port Profile, named by its device name (falling back to the enumeration name)
    /// and tagged "CLASSIC".
    /// </summary>
    internal static async Task<List<BluetoothPrinterEntry>> EnumerateClassicSppPrintersForPickerAsync(IBluetoothRadio radio)
    {
        var entries = new List<BluetoothPrinterEntry>();

        // Each returned device already has a resolved 48-bit address, which FormatBluetoothAddress
        // renders as "XX:XX:XX:XX:XX:XX" for the entry's MAC.
        var printers = await radio.FindPairedSerialPortDevicesAsync();

        foreach (var printer in printers)
        {
            entries.Add(new BluetoothPrinterEntry
            {
                Name = !string.IsNullOrWhiteSpace(printer.DeviceName) ? printer.DeviceName : printer.EnumerationName,
                Mac = FormatBluetoothAddress(printer.Address),
                Transport = "CLASSIC",
            });
        }

        entries.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        return entries;
    }

    /// <summary>
    /// Lists paired Bluetooth LE devices that advertise a printer GATT service
    /// (<see cref="BLE_PRINTER_SERVICE_HINTS"/>) or carry a printer-shaped name. Each
    /// entry is {name, mac: "XX:XX:XX:XX:XX:XX", transport: "BLE"} with mac taken
    /// from the device ID's trailing address (<see cref="ExtractMacFromBleId"/>).
    /// </summary>
    internal static async Task<List<BluetoothPrinterEntry>> EnumerateBlePrintersForPickerAsync(IBluetoothRadio radio)
    {
        var entries = new List<BluetoothPrinterEntry>();

        var devices = await radio.FindPairedLowEnergyDevicesAsync();

        foreach (var device in devices)
        {
            var advertisesPrinterService = AdvertisesPrinterService(device.ServiceUuids);
            // Only the device's own name is matched against the name regex. An unnamed device
            // shows as "Bluetooth printer" but is kept only if it advertises a hint UUID.
            var displayName = !string.IsNullOrWhiteSpace(device.Name) ? device.Name : "Bluetooth printer";
            // The regex demands a word boundary before each alternative, so "My Printer" and
            // "bt-58" match while "MyPrinter" does not; with no trailing boundary, "Printers" and
            // "PT100X" still match.
            if (!advertisesPrinterService && PRINTER_NAME_HINT_REGEX.IsMatch(device.Name ?? ""))
            {
                advertisesPrinterService = true;
            }

            if (!advertisesPrinterService)
            {
                continue;
            }

            // An ID whose tail is not a 17-character, six-part address yields "", and the device
            // is skipped even when it advertises a printer service.
            var mac = ExtractMacFromBleId(device.Id);
            if (string.IsNullOrEmpty(mac))
            {
                continue;
            }

            entries.Add(new BluetoothPrinterEntry
            {
                Name = displayName,
                Mac = mac,
                Transport = "BLE",
            });
        }

        entries.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        return entries;
    }

    /// <summary>
    /// True when the device advertises at least one known printer service UUID.
    /// </summary>
    internal static bool AdvertisesPrinterService(IReadOnlyList<Guid>? serviceUuids)
    {
        // A null list is what the adapter returns when the GATT lookup failed, so such a device
        // can only qualify through its name.
        if (serviceUuids == null)
        {
            return false;
        }

        foreach (var uuid in serviceUuids)
        {
            // Guid equality is by value, so casing in the parsed hint strings does not matter.
            if (Array.IndexOf(BLE_PRINTER_SERVICE_HINTS, uuid) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Opens an RFCOMM serial-port connection to the paired thermal printer
    /// and writes the raw ESC/POS payload. No GATT discovery, no write
    /// characteristic — SPP is the whole transport.
    /// </summary>
    public static Task PrintEscposBluetoothAsync(string mac, byte[] bytes)
    {
        return PrintEscposBluetoothAsync(mac, bytes, DefaultRadio);
    }

    internal static async Task PrintEscposBluetoothAsync(string mac, byte[] bytes, IBluetoothRadio radio)
    {
        // Validation runs before any radio call: a blank MAC or empty payload throws
        // ArgumentException, and a malformed MAC throws FormatException.
        var address = ValidatePrintRequest(mac, bytes);

        // The device wrapper is disposed when the method returns or throws, after the connection's
        // own using block has closed the socket.
        using var device = await radio.FindClassicDeviceAsync(address)
            ?? throw new InvalidOperationException($"Bluetooth printer {mac} is not paired with this PC — pair it under Settings → Bluetooth, then try again");

        var services = await device.GetSerialPortServicesAsync();
        if (services.Count == 0)
        {
            throw new InvalidOperationException($"Bluetooth printer {mac} does not advertise the Serial Port Profile — is it powered on and in range?");
        }

        ISerialPortConnection connection;
        try
        {
            // Only the first serial-port service is tried; if it refuses, no other service is
            // attempted.
            connection = await services[0].ConnectAsync();
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Bluetooth printer {mac} refused the RFCOMM connection: {DescribeFailure(exception)}",
                exception);
        }

        using (connection)
        {
            // Errors from the write itself are not wrapped and reach the caller with their
            // original type.
            await connection.WriteAsync(bytes);
        }
    }

    /// <summary>
    /// Writes the raw ESC/POS payload to a paired BLE printer, chunk by chunk, over
    /// a writable GATT characteristic it exposes. Classic Bluetooth devices must use
    /// PrintEscposBluetoothAsync — this path resolves only BLE devices.
    /// </summary>
    public static Task PrintEscposBleAsync(string mac, byte[] bytes)
    {
        return PrintEscposBleAsync(mac, bytes, DefaultRadio);
    }

    internal static async Task PrintEscposBleAsync(string mac, byte[] bytes, IBluetoothRadio radio)
    {
        // Same validation as the Classic path, so a MAC in any accepted form resolves to the same
        // address here.
        var address = ValidatePrintRequest(mac, bytes);

        using var device = await radio.FindLowEnergyDeviceAsync(address)
            ?? throw new InvalidOperationException($"BLE printer {mac} is not paired with this PC — pair it under Settings → Bluetooth, then try again");

        var gatt = await device.GetServicesAsync();
        if (gatt.Status != GattCommunicationStatus.Success)
        {
            throw new InvalidOperationException(
                $"BLE printer {mac} did not respond to GATT discovery ({gatt.Status}) — is it powered on and in range?");
        }

        // Items is empty unless discovery succeeded, but the status check above already stops a
        // failed lookup from reaching this call.
        var selection = await SelectWriteCharacteristicAsync(gatt.Items);
        if (selection == null)
        {
            throw new InvalidOperationException($"BLE printer {mac} exposes no writable characteristic — is this actually a thermal printer?");
        }

        var (writeCharacteristic, writeWithoutResponse) = selection.Value;
        // Without-response writes wait for no acknowledgement per chunk; with-response writes
        // return a status only after the printer acknowledges.
        var writeOption = writeWithoutResponse
            ? GattWriteOption.WriteWithoutResponse
            : GattWriteOption.WriteWithResponse;

        // Chunks go out in order and the loop stops at the first non-success status, so the bytes
        // before that offset have already reached the printer. A 45-byte payload becomes writes at
        // offsets 0, 20 and 40, and a rejection of the last one reports "offset 40".
        foreach (var (offset, chunk) in ChunkPayload(bytes, BLE_WRITE_CHUNK_BYTES))
        {
            var status = await writeCharacteristic.WriteAsync(chunk, writeOption);
            if (status != GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException(
                    $"BLE printer {mac} rejected chunk @ offset {offset} ({status})");
            }
        }
    }

    /// <summary>
    /// Prefers a write-without-response characteristic over a write-with-response
    /// fallback.
    /// </summary>
    internal static async Task<(ILowEnergyCharacteristic Characteristic, bool WriteWithoutResponse)?> SelectWriteCharacteristicAsync(
        IReadOnlyList<ILowEnergyService> services)
    {
        ILowEnergyCharacteristic? writeCharacteristic = null;
        var writeWithoutResponse = false;

        // Services are scanned in the order given; a service whose characteristic lookup fails is
        // skipped, not treated as an error.
        foreach (var service in services)
        {
            var characteristics = await service.GetCharacteristicsAsync();
            if (characteristics.Status != GattCommunicationStatus.Success)
            {
                continue;
            }

            foreach (var characteristic in characteristics.Items)
            {
                // A without-response characteristic ends the inner loop at once and replaces any
                // write-with-response choice made earlier. For example, if service A has a
                // Write-only characteristic and service B a WriteWithoutResponse one, B's
                // characteristic is returned with true.
                if (characteristic.Properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                {
                    writeCharacteristic = characteristic;
                    writeWithoutResponse = true;
                    break;
                }

                // Only the first Write-capable characteristic is remembered as the fallback; later
                // ones never replace it.
                if (writeCharacteristic == null
                    && characteristic.Properties.HasFlag(GattCharacteristicProperties.Write))
                {
                    writeCharacteristic = characteristic;
                    writeWithoutResponse = false;
                }
            }

            // The inner break leaves only the characteristic loop, so this check also stops the
            // outer loop once a without-response characteristic has been found.
            if (writeCharacteristic != null && writeWithoutResponse)
            {
                break;
            }
        }

        return writeCharacteristic == null
            ? null
            : (writeCharacteristic, writeWithoutResponse);
    }

    /// <summary>
    /// Splits the payload into BLE-sized chunks, yielding (offset, chunk) pairs.
    /// The final chunk may be shorter than <paramref name="chunkSize"/>.
    /// </summary>
    internal static IEnumerable<(int Offset, byte[] Chunk)> ChunkPayload(byte[] bytes, int chunkSize)
    {
        // Because this is an iterator, the check and the copying run only when the sequence is
        // enumerated, not when ChunkPayload is called.
        if (chunkSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSize));
        }

        // An empty payload yields nothing. Otherwise every chunk is a new array, so later changes
        // to bytes do not affect chunks already yielded.
        for (var offset = 0; offset < bytes.Length; offset += chunkSize)
        {
            // With 45 bytes and chunkSize 20, length is 20 at offsets 0 and 20, then Math.Min(20,
            // 5) = 5 at offset 40.
            var length = Math.Min(chunkSize, bytes.Length - offset);
            var chunk = new byte[length];
            Array.Copy(bytes, offset, chunk, 0, length);
            yield return (offset, chunk);
        }
    }

    /// <summary>
    /// Returns the parsed address so each print path validates and resolves the MAC in one call.
    /// </summary>
    private static ulong ValidatePrintRequest(string mac, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            throw new ArgumentException("Bluetooth printer is missing the device address (MAC)", nameof(mac));
        }

        if (bytes == null || bytes.Length == 0)
        {
            throw new ArgumentException("Empty ESC/POS byte payload", nameof(bytes));
        }

        return ParseBluetoothAddress(mac);
    }

    /// <summary>
    /// Returns the exception message, or the exception type with its hex HResult
    /// when the message is empty.
    /// </summary>
    internal static string DescribeFailure(Exception exception)
    {
        // Whitespace-only messages count as empty and fall through to the type-and-HResult form.
        if (!string.IsNullOrWhiteSpace(exception.Message))
        {
            return exception.Message;
        }

        // X8 prints the HResult as eight hex digits in two's complement, so an HResult of -1
        // appears as 0xFFFFFFFF.
        return $"{exception.GetType().Name} (0x{exception.HResult:X8})";
    }

    /// <summary>
    /// BLE device IDs end in "-XX:XX:XX:XX:XX:XX". Returns that address upper-cased,
    /// or an empty string when the ID carries no parseable address.
    /// </summary>
    internal static string ExtractMacFromBleId(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "";
        }

        // The last hyphen is used, so hyphens earlier in the ID are ignored:
        // "prefix-aa:bb:cc:dd:ee:ff" yields "AA:BB:CC:DD:EE:FF".
        var separator = id.LastIndexOf('-');
        // An ID with no hyphen, or one ending in a hyphen, has no address tail to take.
        if (separator < 0 || separator + 1 >= id.Length)
        {
            return "";
        }

        var candidate = id.Substring(separator + 1);
        // Only the length and the colon-separated part count are checked here; the characters
        // inside each part are not.
        if (candidate.Length != 17)
        {
            return "";
        }

        var pairs = candidate.Split(':');
        if (pairs.Length != 6)
        {
            return "";
        }

        return candidate.ToUpperInvariant();
    }

    internal static string FormatBluetoothAddress(ulong address)
    {
        // Only the low 48 bits are printed, most significant byte first, so 0x001122AABBCC becomes
        // "00:11:22:AA:BB:CC".
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
            (address >> 40) & 0xFF,
            (address >> 32) & 0xFF,
            (address >> 24) & 0xFF,
            (address >> 16) & 0xFF,
            (address >> 8) & 0xFF,
            address & 0xFF);
    }

    /// <summary>
    /// Parses "AA:BB:CC:DD:EE:FF" (also "-" separated, any case) into a BD_ADDR.
    /// </summary>
    internal static ulong ParseBluetoothAddress(string mac)
    {
        // Separators are removed before the length check, so "aa-bb-cc-dd-ee-ff" and
        // "AABBCCDDEEFF" both become the 12 hex digits 0xAABBCCDDEEFF.
        var digits = mac.Replace(":", "").Replace("-", "").Trim();
        // Twelve hex digits always fit in 48 bits, so a string that passes the length check cannot
        // overflow the ulong.
        if (digits.Length != 12
            || !ulong.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address))
        {
            throw new FormatException($"Bluetooth address '{mac}' is not a valid BD_ADDR — expected six colon-separated hex pairs");
        }

        return address;
    }

    // ----- WinRT seam ---------------------------------------------------------

    internal readonly record struct PairedClassicDevice(string? DeviceName, string? EnumerationName, ulong Address);

    /// <summary>
    /// A null ServiceUuids means the adapter could not read the device's GATT services; an empty
    /// list means it read them and found none.
    /// </summary>
    internal readonly record struct PairedLowEnergyDevice(string? Id, string? Name, IReadOnlyList<Guid>? ServiceUuids);

    /// <summary>
    /// A GATT call's status plus the items it produced; the items are empty on a
    /// non-success status.
    /// </summary>
    internal readonly record struct GattLookup<T>(GattCommunicationStatus Status, IReadOnlyList<T> Items);

    /// <summary>
    /// Fakes implement this to drive discovery and printing without hardware; a null device from
    /// either Find method means the address could not be resolved.
    /// </summary>
    internal interface IBluetoothRadio
    {
        Task<IReadOnlyList<PairedClassicDevice>> FindPairedSerialPortDevicesAsync();
        Task<IReadOnlyList<PairedLowEnergyDevice>> FindPairedLowEnergyDevicesAsync();
        Task<IClassicBluetoothDevice?> FindClassicDeviceAsync(ulong address);
        Task<ILowEnergyDevice?> FindLowEnergyDeviceAsync(ulong address);
    }

    /// <summary>
    /// The owner of a device or connection is responsible for disposing it; the print paths do so
    /// with using.
    /// </summary>
    internal interface IClassicBluetoothDevice : IDisposable
    {
        Task<IReadOnlyList<ISerialPortService>> GetSerialPortServicesAsync();
    }

    internal interface ISerialPortService
    {
        Task<ISerialPortConnection> ConnectAsync();
    }

    internal interface ISerialPortConnection : IDisposable
    {
        Task WriteAsync(byte[] bytes);
    }

    internal interface ILowEnergyDevice : IDisposable
    {
        Task<GattLookup<ILowEnergyService>> GetServicesAsync();
    }

    internal interface ILowEnergyService
    {
        Task<GattLookup<ILowEnergyCharacteristic>> GetCharacteristicsAsync();
    }

    internal interface ILowEnergyCharacteristic
    {
        GattCharacteristicProperties Properties { get; }
        Task<GattCommunicationStatus> WriteAsync(byte[] chunk, GattWriteOption option);
    }

    /// <summary>
    /// Production WinRT adapter around the real Windows.Devices radio calls.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class WinRtBluetoothRadio : IBluetoothRadio
    {
        public async Task<IReadOnlyList<PairedClassicDevice>> FindPairedSerialPortDevicesAsync()
        {
            var entries = new List<PairedClassicDevice>();

            // The selector matches devices that expose the RFCOMM Serial Port service, so only
            // those are opened below.
            var serialPortInfos = await DeviceInformation.FindAllAsync(
                RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort));

            foreach (var info in serialPortInfos)
            {
                RfcommDeviceService? service;
                try
                {
                    // A device whose service cannot be opened is skipped, not allowed to abort the
                    // whole Classic list.
                    service = await RfcommDeviceService.FromIdAsync(info.Id);
                }
                catch
                {
                    continue;
                }

                // The service is opened only to read the device's name and address, so it is
                // released on every path once this iteration ends.
                using var openedService = service;
                // A using over a null service is allowed by C#, so this check runs after the using
                // is in place and still leaves nothing to release.
                if (service?.Device == null)
                {
                    continue;
                }

                entries.Add(new PairedClassicDevice(
                    service.Device.Name,
                    info.Name,
                    service.Device.BluetoothAddress));
            }

            return entries;
        }

        public async Task<IReadOnlyList<PairedLowEnergyDevice>> FindPairedLowEnergyDevicesAsync()
        {
            var entries = new List<PairedLowEnergyDevice>();

            // The selector asks for paired LE devices only; unpaired advertisers nearby are not
            // listed.
            var bleInfos = await DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));

            foreach (var info in bleInfos)
            {
                // Each device is opened and queried one at a time with uncached GATT discovery, so
                // the BLE list takes as long as all the lookups together.
                var serviceUuids = await ReadServiceUuidsAsync(info.Id);
                entries.Add(new PairedLowEnergyDevice(info.Id, info.Name, serviceUuids));
            }

            return entries;
        }

        private static async Task<IReadOnlyList<Guid>?> ReadServiceUuidsAsync(string? deviceId)
        {
            BluetoothLEDevice? device = null;
            try
            {
                // Any exception from opening or querying the device turns into null, the same
                // result as a missing device or a failed GATT status.
                device = await BluetoothLEDevice.FromIdAsync(deviceId);
                if (device == null)
                {
                    return null;
                }

                var gatt = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (gatt == null || gatt.Status != GattCommunicationStatus.Success)
                {
                    return null;
                }

                var uuids = new List<Guid>(gatt.Services.Count);
                foreach (var service in gatt.Services)
                {
                    uuids.Add(service.Uuid);
                }

                return uuids;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The finally block disposes the device on every path, including the early null
                // returns.
                device?.Dispose();
            }
        }

        public async Task<IClassicBluetoothDevice?> FindClassicDeviceAsync(ulong address)
        {
            var device = await BluetoothDevice.FromBluetoothAddressAsync(address);
            // The wrapper takes ownership of the WinRT device, and disposing the wrapper disposes
            // the device.
            return device == null ? null : new ClassicDevice(device);
        }

        public async Task<ILowEnergyDevice?> FindLowEnergyDeviceAsync(ulong address)
        {
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            return device == null ? null : new LowEnergyDevice(device);
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class ClassicDevice : IClassicBluetoothDevice
    {
        private readonly BluetoothDevice _device;

        public ClassicDevice(BluetoothDevice device)
        {
            _device = device;
        }

        public async Task<IReadOnlyList<ISerialPortService>> GetSerialPortServicesAsync()
        {
            // Uncached mode asks the device itself instead of reusing earlier results; a null
            // result yields an empty list, which the print path reports as no Serial Port Profile.
            var result = await _device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort, BluetoothCacheMode.Uncached);
            var services = new List<ISerialPortService>();
            if (result != null)
            {
                foreach (var service in result.Services)
                {
                    services.Add(new SerialPortService(service));
                }
            }

            return services;
        }

        public void Dispose()
        {
            _device.Dispose();
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class SerialPortService : ISerialPortService
    {
        private readonly RfcommDeviceService _service;

        public SerialPortService(RfcommDeviceService service)
        {
            _service = service;
        }

        public async Task<ISerialPortConnection> ConnectAsync()
        {
            var socket = new StreamSocket();
            try
            {
                // The socket connects to the host name and service name that the RFCOMM service
                // reports.
                await socket.ConnectAsync(_service.ConnectionHostName, _service.ConnectionServiceName);
            }
            catch
            {
                // On a failed connect the socket is disposed here, because no connection object
                // exists yet to own it.
                socket.Dispose();
                throw;
            }

            // After a successful connect, ownership of the socket passes to the connection, which
            // disposes it.
            return new SerialPortConnection(socket);
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class SerialPortConnection : ISerialPortConnection
    {
        private readonly StreamSocket _socket;

        public SerialPortConnection(StreamSocket socket)
        {
            _socket = socket;
        }

        public async Task WriteAsync(byte[] bytes)
        {
            // Disposing a DataWriter closes the stream it is attached to, so the stream is
            // detached before the using ends and the socket stays owned by this connection.
            using var writer = new DataWriter(_socket.OutputStream);
            writer.WriteBytes(bytes);
            // StoreAsync moves the buffered bytes into the socket stream, and FlushAsync then
            // pushes them out before returning.
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class LowEnergyDevice : ILowEnergyDevice
    {
        private readonly BluetoothLEDevice _device;

        public LowEnergyDevice(BluetoothLEDevice device)
        {
            _device = device;
        }

        public async Task<GattLookup<ILowEnergyService>> GetServicesAsync()
        {
            var result = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            var services = new List<ILowEnergyService>();
            // The status is passed through unchanged, and Items stays empty on any non-success
            // status, as GattLookup requires.
            if (result.Status == GattCommunicationStatus.Success)
            {
                foreach (var service in result.Services)
                {
                    services.Add(new LowEnergyService(service));
                }
            }

            return new GattLookup<ILowEnergyService>(result.Status, services);
        }

        public void Dispose()
        {
            _device.Dispose();
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class LowEnergyService : ILowEnergyService
    {
        private readonly GattDeviceService _service;

        public LowEnergyService(GattDeviceService service)
        {
            _service = service;
        }

        public async Task<GattLookup<ILowEnergyCharacteristic>> GetCharacteristicsAsync()
        {
            // Characteristics are read uncached, and each one is wrapped so callers see only its
            // properties and a write method.
            var result = await _service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            var characteristics = new List<ILowEnergyCharacteristic>();
            if (result.Status == GattCommunicationStatus.Success)
            {
                foreach (var characteristic in result.Characteristics)
                {
                    characteristics.Add(new LowEnergyCharacteristic(characteristic));
                }
            }

            return new GattLookup<ILowEnergyCharacteristic>(result.Status, characteristics);
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class LowEnergyCharacteristic : ILowEnergyCharacteristic
    {
        private readonly GattCharacteristic _characteristic;

        public LowEnergyCharacteristic(GattCharacteristic characteristic)
        {
            _characteristic = characteristic;
        }

        public GattCharacteristicProperties Properties => _characteristic.CharacteristicProperties;

        public async Task<GattCommunicationStatus> WriteAsync(byte[] chunk, GattWriteOption option)
        {
            // The writer has no stream; it only builds an IBuffer from the chunk, which
            // DetachBuffer hands to the GATT write.
            var writer = new DataWriter();
            writer.WriteBytes(chunk);
            var buffer = writer.DetachBuffer();
            return await _characteristic.WriteValueAsync(buffer, option);
        }
    }
}
