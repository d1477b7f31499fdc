/*
 * Exercises NotificationNavigator over a PendingNotificationPathState: paths that arrive before
 * Start wait and are used when Start supplies the app URL, later paths navigate at once, and a
 * failed load is retried on network change. Navigations are recorded in a list instead of
 * performed, and the timestamp function returns 42, so every notification navigation ends in
 * ?t=42.
 */
namespace LordeLia.Tests;

public class NotificationTests
{
    private const string AppUrl = "https://app.jalvitia.example";
    private readonly PendingNotificationPathState _state = new();
    private readonly List<string> _navigations = [];
    private readonly NotificationNavigator _navigator;

    public NotificationTests() => _navigator = new NotificationNavigator(_state, _navigations.Add, () => 42);

    [Fact]
    public void LaunchPathWaitsForStartThenLaterPathsNavigateAtOnce()
    {
        // A path from the launch arguments before Start is held, and Start navigates to it instead
        // of the bare app URL.
        _navigator.NavigateToNotificationPath(NotificationLaunchPath.FromLaunchArguments("--notification-path=/inbox"));
        Assert.Empty(_navigations);
        _navigator.Start(AppUrl);
        _navigator.NavigateToNotificationPath(NotificationLaunchPath.FromProtocolUri(new Uri("jalvitia://notification?path=/tasks/7"), "jalvitia"));
        // A path starting with "//" would point at another host and must not be navigated.
        _navigator.NavigateToNotificationPath("//evil.example/x");
        Assert.Equal([AppUrl + "/inbox?t=42", AppUrl + "/tasks/7?t=42"], _navigations);
    }

    [Fact]
    public void ActivationIsQueuedBeforeStartAndNavigatesAfter()
    {
        // Before Start the activation is queued and reported as not navigated; after Start it
        // navigates at once, and both land in order.
        Assert.False(_navigator.TryNavigateToNotificationActivation(new QueuedNotificationPathActivation("/a")));
        _navigator.Start(AppUrl);
        Assert.True(_navigator.TryNavigateToNotificationActivation(new QueuedNotificationPathActivation("/b")));
        Assert.Equal([AppUrl + "/a?t=42", AppUrl + "/b?t=42"], _navigations);
    }

    [Fact]
    public async Task ClearPushNotificationsDropsTheWaitingPathAndTheToasts()
    {
        var services = new FakeNativeServices();
        // The router's clearPushNotifications drops the waiting path, so Start goes to the bare
        // app URL, and it clears the toasts.
        Assert.True(_state.TrySetPath("/inbox"));
        await TestRouter.Create(new RecordingScriptHost(), services, state: _state)
            .HandleMessageAsync("""{"type":"clearPushNotifications"}""", TestRouter.AppOrigin + "/");
        _navigator.Start(AppUrl);
        Assert.Equal([AppUrl], _navigations);
        Assert.Equal(["toasts:clear"], services.Calls);
    }

    [Fact]
    public void NetworkRetryFollowsOnlyAFailedLoadAndOnlyOnce()
    {
        _navigator.Start(AppUrl);
        // A completed load on the app origin returns true, and a network change after a good load
        // does not retry. After a failed load, a change reported as false does not retry, the
        // first true does, and a second true no longer does. OnNetworkRestored navigates to the
        // app URL again, and a load completing on another origin returns false.
        Assert.True(_navigator.OnNavigationCompleted(true, AppUrl + "/home"));
        Assert.False(_navigator.ShouldRetryAfterNetworkChange(true));
        Assert.False(_navigator.OnNavigationCompleted(false, AppUrl));
        Assert.False(_navigator.ShouldRetryAfterNetworkChange(false));
        Assert.True(_navigator.ShouldRetryAfterNetworkChange(true));
        Assert.False(_navigator.ShouldRetryAfterNetworkChange(true));
        _navigator.OnNetworkRestored();
        Assert.Equal([AppUrl, AppUrl], _navigations);
        Assert.False(_navigator.OnNavigationCompleted(true, "https://other.example/"));
    }
}
