using System.Text.Json.Nodes;

namespace LordeLia.Devices;

/// <summary>Answers one device request; DeviceRpc owns the envelope, timeout and error mapping around it.</summary>
internal interface IDeviceBackend : IDisposable
{
    Task<JsonNode?> InvokeAsync(string method, JsonObject parameters, CancellationToken cancellationToken);
}

/// <summary>An open transport kept by DeviceConnectionRegistry; Dispose closes it.</summary>
internal interface IDeviceConnection : IDisposable
{
    Task WriteAsync(byte[] bytes, CancellationToken cancellationToken);
}

internal interface IDeviceResultHost
{
    Task PostResultAsync(string result, string expectedOrigin);
}

/// <summary>Asks the user before the page may pair with or connect to a device.</summary>
internal interface IDeviceConsent
{
    Task<bool> ConfirmAsync(DeviceConsentPrompt prompt, CancellationToken cancellationToken);
}

internal sealed record DeviceConsentPrompt(string Title, string Message, string AcceptLabel);

/// <summary>A failure whose code is sent to the page as is, so the message carries nothing else.</summary>
internal sealed class DeviceFailure(string code) : Exception(code)
{
    public string Code { get; } = code;
}
