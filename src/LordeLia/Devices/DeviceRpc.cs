/*
 * Turns one raw JSON text message into a JSON reply string for a device backend call, or null when
 * no reply can be addressed. HandleAsync returns null after disposal, for input over 64 KiB of
 * UTF-8, for unparseable text, or when requestId or sessionId is missing or malformed. Once both
 * ids are known, any later problem becomes a "device.result" reply with ok false and a code from
 * FailureCode. A valid request calls the backend with its method and params under a token that
 * also fires when timeoutMs runs out, and the encoded success reply is itself held to 64 KiB.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace LordeLia.Devices;

internal sealed partial class DeviceRpc : IDisposable
{
    public const int ProtocolVersion = 1;
    public const int MaximumPayloadBytes = 64 * 1024;
    public const int MaximumRequestTimeoutMilliseconds = 120_000;
    private readonly IDeviceBackend _backend;
    private bool _closed;
    public DeviceRpc(IDeviceBackend backend) => _backend = backend;
    public async Task<string?> HandleAsync(string raw, CancellationToken cancellationToken = default)
    {
        string? method = null;
        JsonObject? parameters = null;
        // The limit counts UTF-8 bytes, so a multi-byte character counts more than once.
        if (_closed || raw is null || System.Text.Encoding.UTF8.GetByteCount(raw) > MaximumPayloadBytes)
            return null;
        JsonObject? envelope;
        try { envelope = JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
        // Both ids must be strings matching the same 16-to-128-character pattern.
        if (envelope is null || !TryIdentifier(envelope["requestId"], out var requestId) || !TryIdentifier(envelope["sessionId"], out var sessionId))
            return null;
        var response = new JsonObject
        {
            ["type"] = "device.result", ["version"] = ProtocolVersion,
            ["requestId"] = requestId, ["sessionId"] = sessionId,
        };
        try
        {
            // timeoutMs may be absent, but when present it must be an integer from 1 to 120000.
            if (NodeString(envelope["type"]) != "device.request" ||
                !TryInteger(envelope["version"], out var version) || version != ProtocolVersion ||
                envelope["method"] is not JsonValue methodNode || !methodNode.TryGetValue<string>(out method) || string.IsNullOrEmpty(method) ||
                envelope["params"] is not JsonObject typedParameters ||
                envelope["timeoutMs"] is not null && (!TryInteger(envelope["timeoutMs"], out var timeout) || timeout is < 1 or > MaximumRequestTimeoutMilliseconds))
                throw new DeviceFailure("invalid_request");
            parameters = typedParameters;
            // For example, timeoutMs 5000 sets a 5-second deadline; without it the deadline is
            // 120000 ms.
            var timeoutMs = envelope["timeoutMs"]?.GetValue<int>() ?? MaximumRequestTimeoutMilliseconds;
            using var deadline = new CancellationTokenSource();
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
            deadline.CancelAfter(timeoutMs);
            JsonNode? value;
            try { value = await _backend.InvokeAsync(method, parameters, operation.Token); }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            { throw new DeviceFailure("timeout"); }
            response["ok"] = true;
            response["value"] = value;
            var encoded = response.ToJsonString();
            // Measured after encoding, so the envelope fields count toward the limit.
            if (System.Text.Encoding.UTF8.GetByteCount(encoded) > MaximumPayloadBytes) throw new DeviceFailure("result_too_large");
            return encoded;
        }
        catch (Exception error)
        {
            // Drops a value set just before a "result_too_large" failure, so the error reply
            // carries only the code.
            response.Remove("value");
            response["ok"] = false;
            response["error"] = new JsonObject { ["code"] = FailureCode(error) };
            return response.ToJsonString();
        }
    }
    public void Dispose() { if (!_closed) { _closed = true; _backend.Dispose(); } }
    internal static bool IsDeviceRequest(string raw)
    {
        // Checks only the type field; the rest of the message is validated by HandleAsync.
        if (raw is null || raw.Length > MaximumPayloadBytes) return false;
        try { return JsonNode.Parse(raw)?["type"]?.GetValue<string>() == "device.request"; }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { return false; }
    }
    private static string FailureCode(Exception error) => error switch
    {
        DeviceFailure typed => typed.Code,
        OperationCanceledException => "cancelled",
        UnauthorizedAccessException or System.Security.SecurityException => "permission_required",
        ObjectDisposedException => "cancelled",
        _ => "operation_failed"
    };
    private static bool TryIdentifier(JsonNode? node, out string value)
    {
        value = "";
        if (node is not JsonValue typed || !typed.TryGetValue<string>(out var raw) || raw is null || !DeviceIdentifierRegex().IsMatch(raw)) return false;
        value = raw; return true;
    }
    private static bool TryInteger(JsonNode? node, out int value)
    {
        // Succeeds only when the node's value reads as an int; on failure value stays 0.
        value = 0; return node is JsonValue typed && typed.TryGetValue(out value);
    }
    private static string? NodeString(JsonNode? node) => node is JsonValue typed && typed.TryGetValue(out string? value) ? value : null;
    [GeneratedRegex("^[a-zA-Z0-9_-]{16,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceIdentifierRegex();
}
