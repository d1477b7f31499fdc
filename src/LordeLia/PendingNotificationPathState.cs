namespace LordeLia;

/// <summary>
/// A toast activation carrying the notification path it opens.
/// </summary>
internal sealed record QueuedNotificationPathActivation(string Path);

/// <summary>
/// The notification path waiting for the web view. App fills it from the launch and from toast
/// clicks, possibly on other threads; the navigator takes it once the web view starts.
/// </summary>
internal sealed class PendingNotificationPathState
{
    private readonly object _gate = new();
    private QueuedNotificationPathActivation? _activation;
    private string? _path;

    /// <summary>
    /// Keeps the path only when <see cref="NotificationLaunchPath.Normalize"/> accepts it, so an
    /// invalid candidate never replaces a valid one.
    /// </summary>
    public bool TrySetPath(string? candidate)
    {
        var path = NotificationLaunchPath.Normalize(candidate);
        if (path is null) return false;
        lock (_gate) _path = path;
        return true;
    }

    public void Enqueue(QueuedNotificationPathActivation activation)
    {
        lock (_gate) _activation = activation;
    }

    /// <summary>
    /// Takes what is waiting: the latest toast activation wins over the launch path, because the
    /// user clicked it after the app was started. Only the latest activation is kept, since the
    /// web view opens one page.
    /// </summary>
    public string? Take()
    {
        lock (_gate)
        {
            var path = _activation?.Path ?? _path;
            _activation = null;
            _path = null;
            return path;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _activation = null;
            _path = null;
        }
    }
}
