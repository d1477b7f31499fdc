/*
 * Turns the identifier strings Windows reports for a USB device into a UsbDeviceObservation, or
 * null when no vendor/product pair is found. Create reads VID and PID from the instance or
 * hardware IDs, gathers distinct class/subclass/protocol triples as interfaces, and picks display
 * text through FirstText.
 */
using System.Text.RegularExpressions;

namespace LordeLia.Devices;

internal static partial class WindowsUsbDescriptor
{
    public static UsbDeviceObservation? Create(
        string instanceId,
        IReadOnlyList<string> hardwareIds,
        IReadOnlyList<string> compatibleIds,
        string? friendlyName,
        string? description,
        string? manufacturer)
    {
        // The instance ID comes first, so Match returns its VID/PID ahead of any in the hardware
        // IDs.
        var combined = string.Join("\n", hardwareIds.Prepend(instanceId));
        var vpMatch = VendorProductRegex().Match(combined);
        if (!vpMatch.Success) return null;

        // The digits parse as hex, so VID_046D gives 1133.
        var vendorId = Convert.ToInt32(vpMatch.Groups[1].Value, 16);
        var productId = Convert.ToInt32(vpMatch.Groups[2].Value, 16);

        var interfaces = new List<UsbInterfaceObservation>();
        var seen = new HashSet<(int c, int s, int p)>();
        // Compatible IDs are scanned first, so their triples get the lower indexes; a repeated
        // triple is skipped, and each interface number is its list position.
        foreach (var id in compatibleIds.Concat(hardwareIds))
        {
            var match = InterfaceRegex().Match(id);
            if (!match.Success) continue;

            var interfaceClass = Convert.ToInt32(match.Groups[1].Value, 16);
            var subclass = Convert.ToInt32(match.Groups[2].Value, 16);
            var protocol = Convert.ToInt32(match.Groups[3].Value, 16);
            if (seen.Add((interfaceClass, subclass, protocol)))
            {
                interfaces.Add(new UsbInterfaceObservation(
                    interfaces.Count,
                    interfaceClass,
                    subclass,
                    protocol,
                    0,
                    true));
            }
        }

        // With no usable friendly name or description, vendor 0x46D and product 0xC52B give "USB
        // 046D:C52B".
        var product = FirstText(friendlyName, description) ?? $"USB {vendorId:X4}:{productId:X4}";
        return new UsbDeviceObservation(
            DeviceId: instanceId,
            VendorId: vendorId,
            ProductId: productId,
            Name: product,
            Manufacturer: FirstText(manufacturer) ?? "",
            DeviceClass: interfaces.Count != 0 ? interfaces[0].Class : null,
            Interfaces: interfaces);
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or null if none is.
    /// </summary>
    private static string? FirstText(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    [GeneratedRegex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VendorProductRegex();

    [GeneratedRegex(@"Class_([0-9A-F]{2})&SubClass_([0-9A-F]{2})&Prot_([0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InterfaceRegex();
}
