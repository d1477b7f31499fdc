/*
 * Carries native bridge settings: notification support, WNS identifiers, push environment, app
 * origin.
 */
namespace LordeLia;

internal sealed record NativeBridgeOptions(
    bool SupportsAppNotifications,
    string? WnsAzureAppId,
    string? WnsAzureObjectId,
    string PushEnvironment,
    string AppOrigin)
{
    public static string DefaultPushEnvironment => "production";
}
