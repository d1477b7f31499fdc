using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace LordeLia;

/// <summary>
/// What the host must do after the session read a message: deliver <see cref="Response"/> and/or
/// open <see cref="Url"/> in the browser, expiring <see cref="RequestId"/> after the timeout.
/// </summary>
internal sealed record ExternalWebAction(
    JsonObject? Response,
    string? Url = null,
    string? RequestId = null,
    int TimeoutMilliseconds = 0)
{
    public static ExternalWebAction None { get; } = new(Response: null);
}

/// <summary>
/// Runs external sign-in in the system browser: opens the URLs the page asks for, takes callbacks
/// from the protocol handler and from its own loopback listener, and answers the page.
/// </summary>
internal sealed class ExternalWebHost : IExternalWebBridge, IDisposable
{
    private const string BackToAppPage =
        "<!doctype html><meta charset=\"utf-8\"><title>Signed in</title>" +
        "<p>You can close this tab and go back to the app.</p>";
    private const string NotFoundPage =
        "<!doctype html><meta charset=\"utf-8\"><title>Not found</title><p>Nothing is waiting for this address.</p>";

    // The session is not thread-safe, and callbacks arrive from the listener, the timers and App.
    private readonly object _lock = new();
    private readonly IScriptHost _scripts;
    private readonly Func<Uri, Task<bool>> _launch;
    private readonly ExternalWebSession _session;
    private readonly TcpListener _listener;
    private readonly string _callbackBaseUrl;
    private readonly CancellationTokenSource _disposed = new();
    private CancellationTokenSource _timers = new();

    // allowFileUploads is taken from the caller as given; nothing here defines a behaviour for it.
    public ExternalWebHost(
        WebView2 webView,
        string callbackScheme,
        IEnumerable<string> fixedCallbackUrls,
        string appOrigin,
        bool allowFileUploads)
        : this(
            new WebViewScripts(webView),
            uri => Launcher.LaunchUriAsync(uri).AsTask(),
            callbackScheme,
            fixedCallbackUrls,
            appOrigin)
    {
    }

    internal ExternalWebHost(
        IScriptHost scripts,
        Func<Uri, Task<bool>> launch,
        string callbackScheme,
        IEnumerable<string> fixedCallbackUrls,
        string appOrigin)
    {
        _scripts = scripts;
        _launch = launch;
        // Port 0 lets the system pick a free port; the browser is sent back to it after sign-in.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _callbackBaseUrl = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        // appOrigin is a normalized origin (lowercase scheme), so a prefix test finds plain http.
        _session = new ExternalWebSession(
            callbackScheme,
            fixedCallbackUrls,
            appOrigin,
            appOrigin.StartsWith("http://", StringComparison.Ordinal),
            _callbackBaseUrl);
        _ = ListenAsync(_disposed.Token);
    }

    public async Task HandleMessageAsync(string payload)
    {
        ExternalWebAction action;
        CancellationToken timers;
        lock (_lock)
        {
            action = _session.Receive(payload, DateTimeOffset.UtcNow);
            timers = _timers.Token;
        }
        if (action.Response is not null)
        {
            await DeliverAsync(action.Response);
        }
        if (action.Url is null || action.RequestId is null)
        {
            return;
        }

        var requestId = action.RequestId;
        _ = ExpireAsync(requestId, action.TimeoutMilliseconds, timers);
        bool launched;
        try
        {
            launched = await _launch(new Uri(action.Url));
        }
        catch (Exception)
        {
            launched = false;
        }
        if (!launched)
        {
            JsonObject? failure;
            lock (_lock) failure = _session.Fail(requestId);
            await DeliverAsync(failure);
        }
    }

    public bool Accept(string callbackUrl)
    {
        (bool Accepted, JsonObject? Response) result;
        lock (_lock) result = _session.Accept(callbackUrl, DateTimeOffset.UtcNow);
        // Accept answers its caller at once; the page is told on its own schedule.
        _ = DeliverAsync(result.Response);
        return result.Accepted;
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _session.Invalidate();
            _timers.Cancel();
            _timers = new CancellationTokenSource();
        }
    }

    public void Dispose()
    {
        Invalidate();
        _disposed.Cancel();
        _listener.Stop();
    }

    private async Task ExpireAsync(string requestId, int milliseconds, CancellationToken timers)
    {
        await Task.Delay(milliseconds, timers).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        JsonObject? response;
        // Checked under the lock, so a timer that fires while Invalidate runs delivers nothing.
        lock (_lock) response = timers.IsCancellationRequested ? null : _session.Expire(requestId);
        await DeliverAsync(response);
    }

    private Task DeliverAsync(JsonObject? response) => response is null
        ? Task.CompletedTask
        : _scripts.ExecuteScriptAsync(ExternalWebSession.BuildDeliveryScript(response));

    private async Task ListenAsync(CancellationToken disposed)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(disposed);
            }
            catch (Exception)
            {
                // Dispose stops the listener, which ends the wait with an exception; a listener
                // that fails otherwise cannot take callbacks either.
                return;
            }
            _ = AnswerAsync(client, disposed);
        }
    }

    private async Task AnswerAsync(TcpClient client, CancellationToken disposed)
    {
        using (client)
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            var requestLine = await reader.ReadLineAsync(disposed) ?? string.Empty;
            // The rest of the request head is read too: closing a socket with unread input resets
            // the connection, and the browser would drop the page.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync(disposed)))
            {
            }

            var callbackUrl = ExternalWebSession.CallbackUrlFromLoopbackRequest(_callbackBaseUrl, requestLine);
            var taken = callbackUrl is not null && Accept(callbackUrl);
            var body = Encoding.UTF8.GetBytes(taken ? BackToAppPage : NotFoundPage);
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(taken ? "200 OK" : "404 Not Found")}\r\n" +
                $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, disposed);
            await stream.WriteAsync(body, disposed);
        }
    }

    private sealed class WebViewScripts(WebView2 webView) : IScriptHost
    {
        public Task ExecuteScriptAsync(string script)
        {
            // Timers and the listener call from other threads, and CoreWebView2 is used only on
            // the web view's UI thread.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var queued = webView.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    await webView.CoreWebView2.ExecuteScriptAsync(script);
                    done.SetResult();
                }
                catch (Exception exception)
                {
                    done.SetException(exception);
                }
            });
            // A dispatcher that takes no more work belongs to a closing window: there is no page
            // left to tell.
            if (!queued)
            {
                done.SetResult();
            }
            return done.Task;
        }
    }
}
