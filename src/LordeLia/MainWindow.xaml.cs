/*
 * Shows a brand-colored splash, maximizes the window and hosts the web app in WebView2, routing
 * notification navigation through a NotificationNavigator. Async setup creates the WebView2 core,
 * attaches the NativeMessageHandler bridge and hooks NavigationCompleted, then starts navigation.
 * Every completed navigation hides the splash and may refresh the WNS channel. Network changes the
 * navigator wants retried are passed back to the UI thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.Networking.Connectivity;

namespace LordeLia;

[WinRT.WinRTExposedType(typeof(WinRT.JalvitiaVtableClasses.LordeLia_MainWindowWinRTTypeDetails))]
public sealed partial class MainWindow : Window
{
    private bool _splashDismissed;
    private readonly PendingNotificationPathState _pendingNotificationPathState;
    private readonly NotificationNavigator _navigator;
    private NativeMessageHandler? _bridge;

    internal MainWindow(PendingNotificationPathState pendingNotificationPathState)
    {
        _pendingNotificationPathState = pendingNotificationPathState;
        // The navigate delegate uses ?. so any request before the WebView2 core exists is silently
        // dropped.
        _navigator = new NotificationNavigator(
            pendingNotificationPathState,
            url => WebView.CoreWebView2?.Navigate(url),
            null);
        InitializeComponent();
        Title = AppConfig.WindowTitle;
        InitializeSplash();
        MaximizeOnStartup();
        NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        // The network event is static, so it is unsubscribed on close to stop it referencing this
        // window.
        Closed += (_, _) =>
        {
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
            _bridge?.Dispose();
        };
        // Fire-and-forget: exceptions from setup are not observed here.
        _ = InitializeAsync();
    }

    private void InitializeSplash()
    {
        var (r, g, b) = BrandColor.Parse(AppConfig.BrandColor);
        // The alpha is fixed at 255, so the splash is always opaque.
        Splash.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
        SplashWordmark.Text = AppConfig.BrandName;

        if (!string.IsNullOrEmpty(AppConfig.BrandIconData))
        {
            // Converts the path-markup string through XAML's own type conversion.
            SplashIcon.Data = (Geometry)XamlBindingHelper.ConvertValue(
                typeof(Geometry),
                AppConfig.BrandIconData);
        }
        else
        {
            // No mark geometry — show the wordmark-only splash.
            SplashIcon.Visibility = Visibility.Collapsed;
        }
    }

    private void MaximizeOnStartup()
    {
        var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        if (appWindow.Presenter is OverlappedPresenter presenter)
            presenter.Maximize();
    }

    private async Task InitializeAsync()
    {
        var env = await CoreWebView2Environment.CreateWithOptionsAsync(null, null, new CoreWebView2EnvironmentOptions());
        await WebView.EnsureCoreWebView2Async(env);
        var core = WebView.CoreWebView2;
        // Keeps the default user agent and appends " Electron/" plus the configured suffix.
        core.Settings.UserAgent = core.Settings.UserAgent + " Electron/" + AppConfig.UserAgentSuffix;

        _bridge = new NativeMessageHandler(WebView, _pendingNotificationPathState, AppConfig.AppUrl);
        await _bridge.AttachAsync();

        // Registered before _navigator.Start so the first navigation's completion is handled.
        WebView.NavigationCompleted += async (_, args) =>
        {
            // The splash is dismissed whether or not the navigation succeeded.
            var restoreNotifications = _navigator.OnNavigationCompleted(args.IsSuccess, core.Source);
            DismissSplash();
            if (restoreNotifications)
                await _bridge!.RefreshWnsChannelAsync();
        };
        _navigator.Start(AppConfig.AppUrl);

        core.Settings.AreDevToolsEnabled = true;
        core.Settings.AreDefaultContextMenusEnabled = true;
    }

    public void NavigateToNotificationPath(string? candidate) => _navigator.NavigateToNotificationPath(candidate);
    /// <summary>
    /// Returns false until InitializeAsync has created the bridge.
    /// </summary>
    public bool AcceptExternalWebCallback(string callbackUrl) => _bridge?.AcceptExternalWebCallback(callbackUrl) ?? false;
    internal bool TryNavigateToNotificationActivation(QueuedNotificationPathActivation activation)
        => _navigator.TryNavigateToNotificationActivation(activation);

    private void OnNetworkStatusChanged(object? sender)
    {
        if (!_navigator.ShouldRetryAfterNetworkChange(HasInternetAccess()))
            return;

        // The event can fire off the UI thread — always touch WebView2 on it.
        DispatcherQueue.TryEnqueue(_navigator.OnNetworkRestored);
    }

    /// <summary>
    /// Only the InternetAccess level counts, so local-only or constrained connections read as
    /// offline, and any exception also yields false.
    /// </summary>
    private static bool HasInternetAccess()
    {
        try
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            return profile is not null
                && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            return false;
        }
    }

    private void DismissSplash()
    {
        // NavigationCompleted fires repeatedly, so this flag makes every later call a no-op.
        if (_splashDismissed)
            return;
        _splashDismissed = true;
        Splash.Visibility = Visibility.Collapsed;
    }
}
