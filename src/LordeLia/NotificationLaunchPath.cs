/*
 * Turns a notification target, given either as a launch argument or as a protocol URI, into an
 * app-relative path, and builds the page URL from it. Both entry points pull out a candidate
 * string and pass it to Normalize, which accepts only a path rooted in one slash that still stays
 * on the probe host after decoding and resolution. BuildUrl runs Normalize again and falls back to
 * the base URL when the path is rejected. AppConfig holds the fixed settings beside it.
 */
using System.Text.Json;

namespace LordeLia;

internal static class AppConfig
{
    public const string WnsAzureAppId = "";
    public const string WnsAzureObjectId = "";
    public const string NotificationProtocol = "jalvitia";
    public const string ExternalWebCallbackScheme = "com.jalvitia.windows.external";
    public static string[] ExternalWebFixedCallbackUrls { get; } =
    [
    ];
    public const string AppUrl = "https://app.jalvitia.example";
    public const string WindowTitle = "Jalvitia Medical Practice Management";
    public const string AnalyticsBaseUrl = "https://analytics.jalvitia.example";
    public const string UserAgentSuffix = "jalvitia-windows-1.0";
    public const int CdpPort = 9231;
    public const string BrandName = "Jalvitia";
    public const string BrandColor = "#386FA4";
    public const string BrandIconData = "M350 100H650V350H900V650H650V900H350V650H100V350H350Z";
    public const string SentryDsn = "https://<sentry-public-key>@<sentry-host>/<sentry-project-id>";
    public static bool SupportsAppNotifications => true;
    public static bool SupportsDeviceBridge => true;
}

public static class NotificationLaunchPath
{
    internal const string ArgumentPrefix = "--notification-path=";

    public static string? FromLaunchArguments(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments)) return null;
        // The whole trimmed string must start with the prefix, matched case-sensitively, and
        // everything after it is the path, so "  --notification-path=/inbox " yields "/inbox".
        var trimmed = arguments.Trim();
        return trimmed.StartsWith(ArgumentPrefix, StringComparison.Ordinal)
            ? Normalize(trimmed[ArgumentPrefix.Length..])
            : null;
    }

    public static string? FromProtocolUri(Uri? uri, string? expectedProtocol)
    {
        // A null expectedProtocol matches no scheme, and any user info, explicit non-default port
        // or fragment rejects the URI.
        if (uri == null
            || !uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, expectedProtocol, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, "notification", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.Fragment)) return null;

        var slashSeparatedHost = uri.Scheme + "://" + uri.Host;
        if (!uri.OriginalString.StartsWith(slashSeparatedHost, StringComparison.OrdinalIgnoreCase))
            return null;
        var suffix = uri.OriginalString[slashSeparatedHost.Length..];
        if (!suffix.StartsWith("?", StringComparison.Ordinal)
            && !suffix.StartsWith("/?", StringComparison.Ordinal))
            return null;
        var query = uri.Query;
        // Exactly one non-empty path parameter is allowed, and any '&' rejects the query;
        // "?path=%2Finbox" unescapes to "/inbox" before Normalize checks it again.
        if (!query.StartsWith("?path=", StringComparison.Ordinal)
            || query.Length == "?path=".Length
            || query.Contains('&')) return null;
        return Normalize(Uri.UnescapeDataString(query["?path=".Length..]));
    }

    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Rejects text over 2048 characters, text not rooted in a single slash ("//host" is
        // protocol-relative), a backslash, a control character, or a '%' without two hex digits
        // after it.
        if (trimmed.Length > 2048
            || !trimmed.StartsWith("/", StringComparison.Ordinal)
            || trimmed.StartsWith("//", StringComparison.Ordinal)
            || trimmed.Contains('\\')
            || ContainsControlCharacter(trimmed)
            || HasMalformedPercentEncoding(trimmed)) return null;
        // The decoded form is checked again, so "/%2F%2Fhost" fails here as "///host"; the caller
        // still receives the encoded text.
        var decoded = Uri.UnescapeDataString(trimmed);
        if (decoded.StartsWith("//", StringComparison.Ordinal)
            || decoded.Contains('\\')
            || ContainsControlCharacter(decoded)) return null;
        var probeBase = new Uri("https://app.invalid");
        if (!Uri.TryCreate(probeBase, trimmed, out var resolved)
            || !string.Equals(
                resolved.GetLeftPart(UriPartial.Authority),
                probeBase.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase)) return null;
        return trimmed;
    }

    public static string BuildUrl(string baseUrl, string path, long timestamp)
    {
        var normalized = Normalize(path);
        var destination = normalized == null ? baseUrl : new Uri(new Uri(baseUrl), normalized).AbsoluteUri;
        var separator = destination.Contains("?", StringComparison.Ordinal) ? '&' : '?';
        return $"{destination}{separator}t={timestamp}";
    }

    private static bool ContainsControlCharacter(string value)
    {
        foreach (var character in value) {
            if (char.IsControl(character)) return true;
        }
        return false;
    }

    private static bool HasMalformedPercentEncoding(string value)
    {
        for (var index = 0; index < value.Length; index++) {
            if (value[index] != '%') continue;
            // In "/a%2" the '%' sits at index 2, and 2+2 >= 4, so the string is malformed; "/a%zz"
            // fails the hex test.
            if (index + 2 >= value.Length || !Uri.IsHexDigit(value[index + 1]) || !Uri.IsHexDigit(value[index + 2])) return true;
            // Skips the two hex digits so they are not scanned again.
            index += 2;
        }
        return false;
    }
}
