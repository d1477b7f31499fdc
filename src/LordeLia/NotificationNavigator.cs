namespace LordeLia;

/// <summary>
/// Decides where the web view goes: the app URL or a notification path under it, and whether a
/// failed load is retried once the network returns. Holds no WebView2, so it runs in tests.
/// </summary>
internal sealed class NotificationNavigator(
    PendingNotificationPathState state,
    Action<string> navigate,
    Func<long>? clock)
{
    private readonly object _gate = new();
    private string? _appUrl;
    private string? _lastUrl;
    private bool _retryPending;

    public void Start(string appUrl)
    {
        string url;
        lock (_gate)
        {
            _appUrl = appUrl;
            var path = state.Take();
            url = path is null ? appUrl : NotificationLaunchPath.BuildUrl(appUrl, path, Now());
        }
        Navigate(url);
    }

    /// <summary>
    /// Before <see cref="Start"/> the path waits in the state; afterwards it is opened at once.
    /// </summary>
    public void NavigateToNotificationPath(string? candidate)
    {
        var path = NotificationLaunchPath.Normalize(candidate);
        if (path is null) return;
        string? url = null;
        lock (_gate)
        {
            if (_appUrl is null) state.TrySetPath(path);
            else url = NotificationLaunchPath.BuildUrl(_appUrl, path, Now());
        }
        if (url is not null) Navigate(url);
    }

    /// <summary>
    /// Returns false when the web view has not started yet; the activation is then queued and
    /// <see cref="Start"/> opens it.
    /// </summary>
    public bool TryNavigateToNotificationActivation(QueuedNotificationPathActivation activation)
    {
        string url;
        lock (_gate)
        {
            if (_appUrl is null)
            {
                state.Enqueue(activation);
                return false;
            }
            url = NotificationLaunchPath.BuildUrl(_appUrl, activation.Path, Now());
        }
        Navigate(url);
        return true;
    }

    /// <summary>
    /// Returns true when a load from the app's origin succeeded, so the caller refreshes the WNS
    /// channel for the page that now runs.
    /// </summary>
    public bool OnNavigationCompleted(bool isSuccess, string? source)
    {
        lock (_gate)
        {
            _retryPending = !isSuccess;
            return isSuccess
                && _appUrl is not null
                && source is not null
                && ExternalWebSession.Origin(_appUrl) is { } origin
                && ExternalWebSession.SameOrigin(origin, source);
        }
    }

    /// <summary>
    /// True once per failed load, when the internet is back.
    /// </summary>
    public bool ShouldRetryAfterNetworkChange(bool hasInternet)
    {
        lock (_gate)
        {
            if (!hasInternet || !_retryPending) return false;
            _retryPending = false;
            return true;
        }
    }

    public void OnNetworkRestored()
    {
        string? url;
        lock (_gate) url = _lastUrl;
        if (url is not null) navigate(url);
    }

    private void Navigate(string url)
    {
        lock (_gate) _lastUrl = url;
        navigate(url);
    }

    private long Now() => clock?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
