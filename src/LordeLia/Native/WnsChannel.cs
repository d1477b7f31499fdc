using Microsoft.Windows.PushNotifications;

namespace LordeLia.Native;

internal static class WnsChannel
{
    /// <summary>
    /// Requests the Windows App SDK push channel for the Entra app id and returns its URI. The
    /// object id names the same registration to the push server; the channel request itself takes
    /// only the app id. Every failure throws with the reason, which the router reports to the page.
    /// </summary>
    public static async Task<string?> AcquireAsync(string azureAppId, string azureObjectId)
    {
        if (!PushNotificationManager.IsSupported())
            throw new InvalidOperationException("Push notifications are not supported on this PC");
        if (!Guid.TryParse(azureAppId, out var remoteId))
            throw new InvalidOperationException("No Entra app id is configured for WNS");

        var result = await PushNotificationManager.Default.CreateChannelAsync(remoteId);
        if (result.Status != PushNotificationChannelStatus.CompletedSuccess)
        {
            throw new InvalidOperationException(
                $"WNS channel request ended with {result.Status} (0x{result.ExtendedError.HResult:X8})");
        }
        return result.Channel.Uri.AbsoluteUri;
    }
}
