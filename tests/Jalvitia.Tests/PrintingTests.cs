/*
 * Sends print and printer-discovery messages through the test router with the fake services wired
 * to the real ThermalPrinter and BluetoothPrinter code, so only the USB spooler and the Bluetooth
 * radio are faked. TCP prints go to a real loopback socket, FakeUsb records USB jobs, and
 * FakeRadio stands in for the radio, the paired device, its serial-port service and connection,
 * and the BLE service. A successful print posts no message; a failure posts one message whose
 * error text the tests check.
 */
using System.Net;
using System.Net.Sockets;
using LordeLia.Native;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using static LordeLia.Native.BluetoothPrinter;

namespace LordeLia.Tests;

public class PrintingTests
{
    const string Picker = """{"type":"findBluetoothPrintersForPicker"}""";
    /// <summary>
    /// 45 bytes valued 1 to 45, so BLE printing splits them into chunks of 20, 20 and 5.
    /// </summary>
    static readonly byte[] Receipt = Enumerable.Range(1, 45).Select(i => (byte)i).ToArray();
    readonly RecordingScriptHost _host = new();
    readonly FakeNativeServices _services = new();
    readonly FakeUsb _usb = new();
    readonly FakeRadio _radio = new();

    // Joined to the real printer code the way WindowsNativeServices joins them.
    public PrintingTests()
    {
        _services.PrintTcp = (ip, port, bytes) => ThermalPrinter.PrintEscposTcpAsync(ip, port, bytes, 2000);
        _services.PrintBluetooth = (mac, bytes) => PrintEscposBluetoothAsync(mac, bytes, _radio);
        _services.PrintBle = (mac, bytes) => PrintEscposBleAsync(mac, bytes, _radio);
        _services.BluetoothPrinters = () => EnumerateBluetoothPrintersForPickerAsync(_radio);
    }

    Task Send(string json) => TestRouter.Create(_host, _services, _usb).HandleMessageAsync(json, TestRouter.AppOrigin + "/");
    /// <summary>
    /// With $$ raw strings single braces stay literal and {{ }} interpolates.
    /// </summary>
    Task Print(string printer, string bytes = "[1,2,3]") => Send($$"""{"type":"print","bytes":{{bytes}},"printer":{{printer}}}""");
    static string Numbers(byte[] bytes) => "[" + string.Join(",", bytes) + "]";
    /// <summary>
    /// Expects exactly one posted message.
    /// </summary>
    string? Error => (string?)_host.Messages.Single()["error"];
    string Printers() => _host.Messages.Single()["printers"]!.ToJsonString();
    /// <summary>
    /// Builds a paired LE device whose id ends in the given MAC and which offers the given service
    /// GUIDs.
    /// </summary>
    static PairedLowEnergyDevice Le(string mac, string? name, params Guid[] uuids) => new("BluetoothLE#BluetoothLE01:02:03:04:05:06-" + mac, name, uuids);
    /// <summary>
    /// Used as a device source, this throws to simulate a failing enumeration.
    /// </summary>
    static IReadOnlyList<T> Off<T>() => throw new InvalidOperationException("radio off");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TcpPrintDeliversExactlyTheBytes(bool base64)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepting starts before printing so the printer code's connection is taken.
        var accepted = listener.AcceptTcpClientAsync();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Bytes may be given as a base64 string or as a JSON number array; both must arrive
        // unchanged.
        await Print($$"""{"connection":"ETHERNET_WIFI","ip":"127.0.0.1","port":{{port}}}""",
            base64 ? $"\"{Convert.ToBase64String(Receipt)}\"" : Numbers(Receipt));
        Assert.Empty(_host.Messages);
        using var client = await accepted.WaitAsync(TimeSpan.FromSeconds(5));
        var received = new MemoryStream();
        // CopyToAsync ends only when the sender closes the connection, so this also checks that
        // the socket is closed after sending.
        await client.GetStream().CopyToAsync(received);
        Assert.Equal(Receipt, received.ToArray());
    }

    [Fact]
    public async Task TcpPortDefaultsTo9100()
    {
        int? port = null;
        _services.PrintTcp = (_, p, _) => { port = p; return Task.CompletedTask; };
        // The connection name is matched regardless of case, and a missing port falls back to
        // 9100.
        await Print("""{"connection":"ethernet_wifi","ip":"127.0.0.1"}""");
        Assert.Equal(9100, port);
    }

    [Fact]
    public async Task FindPrintersListsOnlyUsbPortsInAShapePrintAcceptsBack()
    {
        await Send("""{"type":"findPrinters"}""");
        // Of FakeUsb's four printers only the two on USB ports are listed, in order and with their
        // port names as given.
        Assert.Equal("""[{"name":"Receipt","portName":"USB001","connection":"USB"},{"name":"Label","portName":"usb002","connection":"USB"}]""", Printers());
        // Feeding a listed entry straight back as the printer prints to that printer.
        await Print(_host.Messages[0]["printers"]![1]!.ToJsonString());
        Assert.Equal("Label", Assert.Single(_usb.Jobs).Name);
    }

    /// <summary>
    /// Port and name are matched regardless of case: usb001 finds USB001, label finds Label.
    /// </summary>
    [Theory]
    [InlineData("""{"portName":"usb001"}""", "Receipt")]
    [InlineData("""{"name":"label"}""", "Label")]
    public async Task UsbPrintReachesThePrinterByPortOrName(string printer, string expected)
    {
        await Print(printer);
        Assert.Empty(_host.Messages);
        var job = Assert.Single(_usb.Jobs);
        Assert.Equal(expected, job.Name);
        Assert.Equal(new byte[] { 1, 2, 3 }, job.Bytes);
    }

    /// <summary>
    /// An unknown name, no printer at all, and a printer that accepts one byte fewer than sent each
    /// give a "print failed: " error with the detail shown.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"Missing"}""", "'Missing'")]
    [InlineData("null", "USB printer")]
    [InlineData("""{"name":"Jammed"}""", "only 2 of 3")]
    public async Task UsbPrintFailureIsReported(string printer, string detail)
    {
        await Print(printer);
        Assert.StartsWith("print failed: ", Error);
        Assert.Contains(detail, Error);
    }

    [Fact]
    public async Task EmptyPayloadIsRejected()
    {
        // An empty byte array is rejected before any job is sent.
        await Print("""{"name":"Receipt"}""", "[]");
        Assert.Equal("print: empty bytes payload", Error);
        Assert.Empty(_usb.Jobs);
    }

    [Fact]
    public async Task ClassicBluetoothPrintWritesThePayloadOverSpp()
    {
        // The MAC is parsed to 0xAABBCCDDEEFF, the whole payload goes out in one write, and the
        // connection is disposed.
        await Print("""{"connection":"BLUETOOTH","mac":"aa:bb:cc:dd:ee:ff"}""", Numbers(Receipt));
        Assert.Empty(_host.Messages);
        Assert.Equal(0xAABBCCDDEEFFUL, _radio.Address);
        Assert.Equal(Receipt, Assert.Single(_radio.Written));
        Assert.True(_radio.Disposed);
    }

    [Fact]
    public async Task BlePrintSendsOrderedTwentyByteChunksPreferringWriteWithoutResponse()
    {
        // The write-without-response characteristic must be chosen even though it is listed
        // second.
        var withResponse = new FakeCharacteristic(GattCharacteristicProperties.Write);
        var without = new FakeCharacteristic(GattCharacteristicProperties.WriteWithoutResponse);
        _radio.Characteristics = [withResponse, without];
        await Print("""{"connection":"BLUETOOTH","transport":"BLE","mac":"AA:BB:CC:DD:EE:FF"}""", Numbers(Receipt));
        Assert.Empty(_host.Messages);
        Assert.Empty(withResponse.Writes);
        Assert.Equal([20, 20, 5], without.Writes.Select(chunk => chunk.Length));
        Assert.Equal(Receipt, without.Writes.SelectMany(chunk => chunk));
        Assert.Equal(GattWriteOption.WriteWithoutResponse, without.Option);
    }

    [Theory]
    [InlineData("CLASSIC")]
    [InlineData("BLE")]
    public async Task UnpairedBluetoothPrinterIsReported(string transport)
    {
        // With Paired false the fake finds no device, which must be reported with the MAC in upper
        // case.
        _radio.Paired = false;
        await Print($$"""{"connection":"BLUETOOTH","transport":"{{transport}}","mac":"AA:BB:CC:DD:EE:FF"}""");
        Assert.StartsWith("print failed: ", Error);
        Assert.Contains("AA:BB:CC:DD:EE:FF is not paired", Error);
    }

    [Fact]
    public async Task PickerMergesTransportsClassicWinningPerMacSortedByName()
    {
        // The classic and LE devices share a MAC; only the classic entry stays, under its own
        // name, and results sort by name, so Alpha comes before PT-210.
        _radio.Classic = () => [new("PT-210", null, 0xAABBCCDDEEFF)];
        _radio.Ble = () => [Le("aa:bb:cc:dd:ee:ff", "PT-210 LE", BLE_PRINTER_SERVICE_HINTS[0]), Le("11:22:33:44:55:66", "Alpha", BLE_PRINTER_SERVICE_HINTS[1])];
        await Send(Picker);
        Assert.Equal("""[{"name":"Alpha","mac":"11:22:33:44:55:66","transport":"BLE"},{"name":"PT-210","mac":"AA:BB:CC:DD:EE:FF","transport":"CLASSIC"}]""", Printers());
    }

    [Theory]
    [InlineData(true, "BLE")]
    [InlineData(false, "CLASSIC")]
    public async Task PickerStillListsTheOtherTransportWhenOneFails(bool classicFails, string listed)
    {
        // One transport throws and the other's single device is still listed.
        _radio.Classic = classicFails ? Off<PairedClassicDevice> : () => [new("Kitchen", null, 1)];
        _radio.Ble = classicFails ? () => [Le("11:22:33:44:55:66", "Bar", BLE_PRINTER_SERVICE_HINTS[0])] : Off<PairedLowEnergyDevice>;
        await Send(Picker);
        Assert.Equal(listed, (string?)_host.Messages.Single()["printers"]!.AsArray().Single()!["transport"]);
    }

    [Fact]
    public async Task PickerFailingOnBothTransportsReportsAndStillClosesWithAnEmptyList()
    {
        // When both transports fail, one error message is posted and then the empty printer list.
        _radio.Classic = Off<PairedClassicDevice>;
        _radio.Ble = Off<PairedLowEnergyDevice>;
        await Send(Picker);
        var messages = _host.Messages;
        Assert.Equal(2, messages.Count);
        Assert.StartsWith("Bluetooth printer scan failed: ", (string?)messages[0]["error"]);
        Assert.Equal("""{"type":"bluetoothPrintersDiscovered","printers":[]}""", messages[1].ToJsonString());
    }

    [Fact]
    public async Task PickerSkipsUnnamedBleDeviceWithoutPrinterService()
    {
        // The unnamed device with no printer service is skipped, while the named one with no
        // service GUIDs is listed.
        _radio.Ble = () => [Le("11:22:33:44:55:66", null), Le("22:33:44:55:66:77", "PT-210")];
        await Send(Picker);
        Assert.Equal("""[{"name":"PT-210","mac":"22:33:44:55:66:77","transport":"BLE"}]""", Printers());
    }
}

/// <summary>
/// Lists four printers, two on USB ports; WriteRawJob reports the bytes written, one fewer than
/// sent for Jammed.
/// </summary>
sealed class FakeUsb : ThermalPrinter.IUsbPrinterApi
{
    public List<(string Name, byte[] Bytes)> Jobs { get; } = [];

    public IReadOnlyList<(string Name, string PortName)> GetPrinters() =>
        [("USB Laser", "LPT1:"), ("Receipt", "USB001"), ("Label", "usb002"), ("Jammed", "COM1:")];

    public int WriteRawJob(string printerName, byte[] bytes)
    {
        Jobs.Add((printerName, bytes));
        return printerName == "Jammed" ? bytes.Length - 1 : bytes.Length;
    }
}

// One object stands in for the radio, the paired device, its service and its connection.
sealed class FakeRadio : IBluetoothRadio, IClassicBluetoothDevice, ISerialPortService, ISerialPortConnection, ILowEnergyDevice, ILowEnergyService
{
    /// <summary>
    /// Setting Paired false makes both device lookups return null.
    /// </summary>
    public bool Paired = true, Disposed;
    public ulong Address;
    public List<byte[]> Written = [];
    public ILowEnergyCharacteristic[] Characteristics = [];
    public Func<IReadOnlyList<PairedClassicDevice>> Classic = () => [];
    public Func<IReadOnlyList<PairedLowEnergyDevice>> Ble = () => [];

    public Task<IReadOnlyList<PairedClassicDevice>> FindPairedSerialPortDevicesAsync() => Task.FromResult(Classic());
    public Task<IReadOnlyList<PairedLowEnergyDevice>> FindPairedLowEnergyDevicesAsync() => Task.FromResult(Ble());
    /// <summary>
    /// Records the address asked for so tests can check how the MAC was parsed.
    /// </summary>
    public Task<IClassicBluetoothDevice?> FindClassicDeviceAsync(ulong address) { Address = address; return Task.FromResult<IClassicBluetoothDevice?>(Paired ? this : null); }
    public Task<ILowEnergyDevice?> FindLowEnergyDeviceAsync(ulong address) { Address = address; return Task.FromResult<ILowEnergyDevice?>(Paired ? this : null); }
    public Task<IReadOnlyList<ISerialPortService>> GetSerialPortServicesAsync() => Task.FromResult<IReadOnlyList<ISerialPortService>>([this]);
    public Task<ISerialPortConnection> ConnectAsync() => Task.FromResult<ISerialPortConnection>(this);
    public Task WriteAsync(byte[] bytes) { Written.Add(bytes); return Task.CompletedTask; }
    public void Dispose() => Disposed = true;
    /// <summary>
    /// Both GATT lookups report success; the service list holds only this object.
    /// </summary>
    public Task<GattLookup<ILowEnergyService>> GetServicesAsync() => Task.FromResult(new GattLookup<ILowEnergyService>(GattCommunicationStatus.Success, [this]));
    public Task<GattLookup<ILowEnergyCharacteristic>> GetCharacteristicsAsync() => Task.FromResult(new GattLookup<ILowEnergyCharacteristic>(GattCommunicationStatus.Success, Characteristics));
}

/// <summary>
/// Records each chunk written and the option of the last write.
/// </summary>
sealed class FakeCharacteristic(GattCharacteristicProperties properties) : ILowEnergyCharacteristic
{
    public List<byte[]> Writes = [];
    public GattWriteOption Option;
    public GattCharacteristicProperties Properties => properties;
    public Task<GattCommunicationStatus> WriteAsync(byte[] chunk, GattWriteOption option) { Writes.Add(chunk); Option = option; return Task.FromResult(GattCommunicationStatus.Success); }
}
