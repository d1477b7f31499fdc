namespace LordeLia.Native;

/// <summary>
/// One picker entry; goes on the wire as <c>{ name, mac, transport }</c>.
/// </summary>
public sealed class BluetoothPrinterEntry
{
    public string Name { get; init; } = "";
    public string Mac { get; init; } = "";
    public string Transport { get; init; } = "";
}
