using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Windows.ApplicationModel.Activation;

namespace LordeLia;

[WinRT.WinRTExposedType(typeof(WinRT.JalvitiaVtableClasses.LordeLia_AppWinRTTypeDetails))]
public partial class App : Application
{
    // One key for every process, so the first one to register it owns the window.
    private const string InstanceKey = "main";
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var primary = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!primary.IsCurrent)
        {
            // A second launch hands its activation to the running window and leaves.
            await primary.RedirectActivationToAsync(activation);
            Exit();
            return;
        }

        var window = new MainWindow(new PendingNotificationPathState());
        _window = window;
        RegisterActivations();
        primary.Activated += (_, redirected) => window.DispatcherQueue.TryEnqueue(() =>
        {
            Route(redirected);
            window.Activate();
        });
        // The web view has not started yet, so a path found here waits in the window's state until
        // the first navigation takes it.
        Route(activation);
        window.Activate();
    }

    private void RegisterActivations()
    {
        // An unpackaged exe has no manifest, so its protocols are registered at run time.
        var exePath = Environment.ProcessPath ?? AppContext.BaseDirectory;
        ActivationRegistrationManager.RegisterForProtocolActivation(
            AppConfig.NotificationProtocol, "", AppConfig.BrandName, exePath);
        ActivationRegistrationManager.RegisterForProtocolActivation(
            AppConfig.ExternalWebCallbackScheme, "", AppConfig.BrandName, exePath);
        if (AppConfig.SupportsAppNotifications)
        {
            // Subscribed before Register, so a click that arrives as soon as it is registered is
            // not lost. Clicks arrive off the UI thread.
            AppNotificationManager.Default.NotificationInvoked += (_, toast) =>
                _window?.DispatcherQueue.TryEnqueue(() => RouteToast(toast));
            AppNotificationManager.Default.Register();
        }
    }

    private void Route(AppActivationArguments activation)
    {
        switch (activation.Data)
        {
            case IProtocolActivatedEventArgs protocol
                when string.Equals(protocol.Uri.Scheme, AppConfig.ExternalWebCallbackScheme, StringComparison.OrdinalIgnoreCase):
                _window!.AcceptExternalWebCallback(protocol.Uri.OriginalString);
                break;
            case IProtocolActivatedEventArgs protocol:
                _window!.NavigateToNotificationPath(
                    NotificationLaunchPath.FromProtocolUri(protocol.Uri, AppConfig.NotificationProtocol));
                break;
            case ILaunchActivatedEventArgs launch:
                _window!.NavigateToNotificationPath(PathFromCommandLine(launch.Arguments));
                break;
            case AppNotificationActivatedEventArgs toast:
                RouteToast(toast);
                break;
        }
    }

    private void RouteToast(AppNotificationActivatedEventArgs toast)
    {
        // A toast names the page it opens in its "path" argument.
        if (toast.Arguments.TryGetValue("path", out var candidate)
            && NotificationLaunchPath.Normalize(candidate) is { } path)
        {
            _window!.TryNavigateToNotificationActivation(new QueuedNotificationPathActivation(path));
        }
    }

    /// <summary>
    /// An unpackaged exe gets its whole command line, exe path first, so the argument is looked for
    /// within it.
    /// </summary>
    private static string? PathFromCommandLine(string? commandLine)
    {
        var start = commandLine?.IndexOf(NotificationLaunchPath.ArgumentPrefix, StringComparison.Ordinal) ?? -1;
        return start < 0 ? null : NotificationLaunchPath.FromLaunchArguments(commandLine![start..]);
    }
}
