using System.Globalization;

namespace LordeLia;

internal static class BrandColor
{
    /// <summary>
    /// "#RRGGBB" into its three channels, as the splash background takes them.
    /// </summary>
    public static (byte r, byte g, byte b) Parse(string hex)
    {
        if (hex is not { Length: 7 } || hex[0] != '#'
            || !uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            throw new FormatException($"Brand colour '{hex}' is not of the form #RRGGBB");
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
