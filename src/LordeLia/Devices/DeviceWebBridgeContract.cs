/*
 * This code connects a web page to a native device backend through a WebView.
 * DeviceWebBridgeContract builds scripts to inject into the page. The bootstrap script installs a
 * message port in the top-level window of the app origin, and the delivery script hands a result
 * string to that port's listeners. DeviceBridgeSession takes raw messages along with their source
 * origin. It keeps device requests from the app origin, runs them one at a time on a lazily
 * created DeviceRpc, and posts each result back through the host. Invalidate and Dispose advance a
 * generation counter and cancel its token, so results from an earlier generation are dropped.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LordeLia.Devices;

internal static class DeviceWebBridgeContract
{
    /// <summary>
    /// Caps requests that are queued or running in HandleMessageAsync; once sixteen are in flight,
    /// a further request is consumed with no reply.
    /// </summary>
    public const int MaximumPendingRequests = 16;

    // Every string that reaches script text (the delivered result and the expected origin) is JSON-encoded together
    // with its delimiters and so appears as a JavaScript string literal. It can neither end the script nor inject
    // another command into the page.
    public static string BuildBootstrapScript(string appOrigin)
    {
        var expectedOrigin = JsonSerializer.Serialize(NormalizedOrigin(appOrigin));
        // The script returns early inside frames or on another origin. It closes any earlier port
        // so a rerun replaces the old listeners, and it drops non-string or oversized payloads.
        // Listeners are copied with slice before dispatch, so one that removes itself does not
        // make others get skipped.
        return $$"""
            (function () {
              if (window.top !== window || window.location.origin !== {{expectedOrigin}}) return
              var listeners = []
              var closed = false
              var previous = window.__nativeDevicePort
              if (previous && typeof previous.close === 'function') previous.close()
              var port = Object.freeze({
                postMessage: function (payload) {
                  if (closed || typeof payload !== 'string' || payload.length > {{DeviceRpc.MaximumPayloadBytes}}) return
                  try { window.chrome.webview.postMessage(payload) } catch (error) {}
                },
                addEventListener: function (type, listener) {
                  if (!closed && type === 'message' && typeof listener === 'function' &&
                      listeners.indexOf(listener) === -1) listeners.push(listener)
                },
                removeEventListener: function (type, listener) {
                  if (type !== 'message') return
                  listeners = listeners.filter(function (value) { return value !== listener })
                },
                start: function () {},
                close: function () { closed = true; listeners = [] }
              })
              Object.defineProperty(window, '__nativeDevicePort', {
                configurable: true,
                value: port
              })
              Object.defineProperty(window, '__nativeDevicePortReceive', {
                configurable: true,
                value: function (payload) {
                  if (closed || typeof payload !== 'string') return
                  listeners.slice().forEach(function (listener) {
                    try { listener({ data: payload }) } catch (error) {}
                  })
                }
              })
              window.dispatchEvent(new Event('native-device-ready'))
            })()
            """;
    }

    /// <summary>
    /// The result reaches listeners only if the bootstrap script already ran in the same document;
    /// otherwise the script does nothing.
    /// </summary>
    public static string BuildDeliveryScript(string result, string appOrigin)
    {
        var payload = JsonSerializer.Serialize(result);
        var expectedOrigin = JsonSerializer.Serialize(NormalizedOrigin(appOrigin));
        return $$"""
            (function () {
              if (window.top !== window || window.location.origin !== {{expectedOrigin}}) return
              if (typeof window.__nativeDevicePortReceive === 'function') {
                window.__nativeDevicePortReceive({{payload}})
              }
            })()
            """;
    }

    public static bool SameOrigin(string expected, string actual)
    {
        if (!TryOrigin(expected, out var expectedOrigin) ||
            !TryOrigin(actual, out var actualOrigin))
        {
            return false;
        }

        return string.Equals(expectedOrigin.Scheme, actualOrigin.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(expectedOrigin.Host, actualOrigin.Host, StringComparison.OrdinalIgnoreCase) &&
               expectedOrigin.Port == actualOrigin.Port;
    }

    private static string NormalizedOrigin(string value) =>
        TryOrigin(value, out var origin)
            ? origin.GetLeftPart(UriPartial.Authority)
            : throw new ArgumentException("The device bridge requires an HTTP(S) origin", nameof(value));

    /// <summary>
    /// Rejects relative URIs, schemes other than http or https, an empty host and any user info; an
    /// accepted value is reduced to scheme, host and port.
    /// </summary>
    private static bool TryOrigin(string value, out Uri origin)
    {
        origin = null!;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            string.IsNullOrEmpty(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        origin = new Uri(uri.GetLeftPart(UriPartial.Authority));
        return true;
    }
}

/// <summary>
/// Runs device requests from one page origin against a backend made by backendFactory, and drops
/// results once the session has been invalidated or disposed.
/// </summary>
internal sealed class DeviceBridgeSession(
    string appOrigin,
    IDeviceResultHost host,
    Func<IDeviceBackend> backendFactory) : IDisposable
{
    /// <summary>
    /// Comparing the origin with itself fails only when it cannot be parsed as an HTTP(S) origin,
    /// so this acts as a validity check.
    /// </summary>
    private readonly string _appOrigin = DeviceWebBridgeContract.SameOrigin(appOrigin, appOrigin)
        ? new Uri(appOrigin).GetLeftPart(UriPartial.Authority)
        : throw new ArgumentException("The device bridge requires an HTTP(S) origin", nameof(appOrigin));
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one request at a time reach the backend.
    /// </summary>
    private readonly SemaphoreSlim _dispatch = new(1, 1);
    private DeviceRpc? _rpc;
    /// <summary>
    /// Counts invalidations; a request publishes its result only if this value is unchanged when it
    /// finishes.
    /// </summary>
    private int _generation;
    private int _pending;
    private bool _disposed;
    private CancellationTokenSource _generationCancellation = new();

    /// <summary>
    /// Returns false only for messages that are not device requests, so the caller can handle those
    /// itself; any device request yields true, whether or not it is answered.
    /// </summary>
    public async Task<bool> HandleMessageAsync(string raw, string source)
    {
        if (!DeviceRpc.IsDeviceRequest(raw))
        {
            return false;
        }

        if (!DeviceWebBridgeContract.SameOrigin(_appOrigin, source))
        {
            // A device message from another origin is denied but still counts as consumed.
            return true;
        }

        DeviceRpc rpc;
        CancellationToken cancellationToken;
        int generation;
        lock (_gate)
        {
            if (_disposed || _pending >= DeviceWebBridgeContract.MaximumPendingRequests)
            {
                return true;
            }
            _pending++;
            generation = _generation;
            cancellationToken = _generationCancellation.Token;
            // The backend is created on the first request after construction or after Invalidate.
            rpc = _rpc ??= new DeviceRpc(backendFactory());
        }

        string? result = null;
        var entered = false;
        try
        {
            // Waiting is cancelled by Invalidate or Dispose, so queued requests give up instead of
            // running on a replaced backend.
            await _dispatch.WaitAsync(cancellationToken);
            entered = true;
            result = await rpc.HandleAsync(raw, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The request was cancelled before or while it ran in the serialized backend section.
        }
        finally
        {
            // The semaphore is released only if it was acquired; a cancelled wait must not release
            // it.
            if (entered)
            {
                _dispatch.Release();
            }
            lock (_gate)
            {
                _pending--;
            }
        }

        // A request that was already running during Invalidate can still finish, so the generation
        // is checked again before posting.
        lock (_gate)
        {
            if (_disposed || generation != _generation)
            {
                result = null;
            }
        }
        if (result is not null)
        {
            try
            {
                await host.PostResultAsync(result, _appOrigin);
            }
            catch
            {
                // A result that cannot be delivered is dropped.
            }
        }
        return true;
    }

    /// <summary>
    /// Starts a new generation: pending work is cancelled, the current backend is disposed, and the
    /// next request creates a fresh one.
    /// </summary>
    public void Invalidate()
    {
        DeviceRpc? invalidated;
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _generation++;
            invalidated = _rpc;
            _rpc = null;
            cancellation = _generationCancellation;
            _generationCancellation = new CancellationTokenSource();
        }
        // Cancellation and disposal run outside the lock, after the new token source is already in
        // place.
        cancellation.Cancel();
        cancellation.Dispose();

        // A request started before this point cannot publish its result because the generation has changed.
        invalidated?.Dispose();
    }

    public void Dispose()
    {
        DeviceRpc? invalidated;
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _generation++;
            invalidated = _rpc;
            _rpc = null;
            // Unlike Invalidate, no new token source is created; later requests stop at the
            // _disposed check.
            cancellation = _generationCancellation;
        }
        cancellation.Cancel();
        cancellation.Dispose();
        invalidated?.Dispose();
    }

}
