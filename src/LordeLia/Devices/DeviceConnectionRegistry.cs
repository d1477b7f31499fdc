/*
 * Holds up to four device connections under random ids and lets callers write byte payloads to
 * them, with each write recorded by operation id so that repeating it returns the first result
 * instead of writing again. Register, Lookup, Remove and Evict touch the shared dictionary only
 * under _gate, while WriteAsync and CloseAsync also hold the entry's own semaphore, so work on one
 * connection runs one call at a time. A transport error removes and disposes the connection and
 * reports "delivery_unknown". Dispose closes the registry, empties it under the lock, then
 * disposes the removed connections outside it.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace LordeLia.Devices;

/// <summary>Bounded native custody for device connections.
/// Writes are caller-idempotent within one connection and never retried after the transport write begins.</summary>
internal sealed partial class DeviceConnectionRegistry : IDisposable
{
    public const int MaximumConnections = 4;
    public const int MaximumWriteBytes = 2 * 1024;
    public const int MaximumOperations = 64;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = [];
    private bool _closed;

    public DeviceConnectionRegistry() { }

    public string Register(IDeviceConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        lock (_gate)
        {
            if (_closed) throw new DeviceFailure("cancelled");
            if (_entries.Count >= MaximumConnections) throw new DeviceFailure("busy");
            // Guid's default string is 36 hex digits and hyphens, so it passes IsIdentifier in
            // later calls.
            var id = Guid.NewGuid().ToString();
            _entries.Add(id, new Entry { Id = id, Connection = connection });
            return id;
        }
    }

    public async Task<JsonObject> WriteAsync(string connectionId, string operationId, byte[] bytes, CancellationToken cancellationToken)
    {
        // Both ids must be 16 to 128 letters, digits, '_' or '-', and payloads must be 1 to 2048
        // bytes.
        if (!IsIdentifier(connectionId) || !IsIdentifier(operationId) || bytes.Length is < 1 or > MaximumWriteBytes)
            throw new DeviceFailure("invalid_request");
        var entry = Lookup(connectionId) ?? throw new DeviceFailure("connection_not_found");
        // Lookup releases _gate before this wait, so a close or eviction can happen meanwhile; the
        // Closed check below catches that.
        await entry.Gate.WaitAsync(cancellationToken);
        try
        {
            if (entry.Closed) throw new DeviceFailure("connection_not_found");
            if (entry.Operations.TryGetValue(operationId, out var previous))
            {
                // Reusing an operation id with different bytes is rejected rather than treated as
                // a new write.
                if (!previous.Bytes.SequenceEqual(bytes)) throw new DeviceFailure("invalid_request");
                return (JsonObject)previous.Result.DeepClone();
            }
            // After 64 distinct operations, new ids get "busy" but replays of recorded ones still
            // succeed.
            if (entry.Operations.Count >= MaximumOperations) throw new DeviceFailure("busy");
            try { await entry.Connection.WriteAsync(bytes, cancellationToken); }
            catch (Exception error) when (error is not DeviceFailure)
            {
                // Some bytes may have reached the device, so the connection is dropped rather than
                // kept for retries; a DeviceFailure from the connection skips this and propagates
                // unchanged.
                Evict(entry); CloseQuietly(entry); throw new DeviceFailure("delivery_unknown");
            }
            var result = new JsonObject { ["status"] = "written", ["connectionId"] = connectionId, ["operationId"] = operationId, ["bytesWritten"] = bytes.Length };
            // Copies keep later changes to the caller's array or the returned object out of the
            // replay record.
            entry.Operations.Add(operationId, new Operation((byte[])bytes.Clone(), (JsonObject)result.DeepClone()));
            return result;
        }
        finally { entry.Gate.Release(); }
    }

    public async Task<JsonObject> CloseAsync(string connectionId, CancellationToken cancellationToken)
    {
        if (!IsIdentifier(connectionId)) throw new DeviceFailure("invalid_request");
        // Removing first hides the id from new lookups; a repeated close then reports
        // "already_closed".
        var entry = Remove(connectionId);
        if (entry is null) return new JsonObject { ["status"] = "already_closed", ["connectionId"] = connectionId };
        await entry.Gate.WaitAsync(cancellationToken);
        try
        {
            if (!entry.Closed)
            {
                entry.Closed = true;
                // Closed is set before Dispose, so even when disposal throws, the entry stays
                // closed and unregistered.
                try { entry.Connection.Dispose(); }
                catch (Exception) { throw new DeviceFailure("operation_failed"); }
            }
        }
        finally { entry.Gate.Release(); }
        return new JsonObject { ["status"] = "closed", ["connectionId"] = connectionId };
    }

    public void Dispose()
    {
        Entry[] snapshot;
        lock (_gate)
        {
            if (_closed) return;
            _closed = true; snapshot = [.. _entries.Values]; _entries.Clear();
        }
        foreach (var entry in snapshot) CloseQuietly(entry);
    }

    private Entry? Lookup(string id) { lock (_gate) return _entries.GetValueOrDefault(id); }
    private Entry? Remove(string id) { lock (_gate) return _entries.Remove(id, out var entry) ? entry : null; }
    /// <summary>
    /// Removes only when the stored entry is this same instance.
    /// </summary>
    private void Evict(Entry entry) { lock (_gate) if (_entries.GetValueOrDefault(entry.Id) == entry) _entries.Remove(entry.Id); }
    private static void CloseQuietly(Entry entry)
    {
        // Makes a second close of the same entry a no-op.
        if (entry.Closed) return; entry.Closed = true;
        try { entry.Connection.Dispose(); }
        catch (Exception) { }
    }
    private static bool IsIdentifier(string value) => IdentifierRegex().IsMatch(value);
    private sealed record Operation(byte[] Bytes, JsonObject Result);
    private sealed class Entry
    {
        public required string Id { get; init; }
        public required IDeviceConnection Connection { get; init; }
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public Dictionary<string, Operation> Operations { get; } = [];
        public bool Closed { get; set; }
    }
    [GeneratedRegex("^[a-zA-Z0-9_-]{16,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRegex();
}
