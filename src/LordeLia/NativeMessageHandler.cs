/*
 * Connects a WinUI WebView2 page to native services, with every component tied to the origin of
 * the app URL. The constructor builds a smart card monitor, an external web host, a message router
 * and, when enabled, a device bridge session, but touches no CoreWebView2 APIs. AttachAsync must
 * follow: it waits for CoreWebView2, registers bootstrap scripts, wires message and navigation
 * events, and starts smart card polling. String messages go to the device session first and reach
 * the router only when the session does not claim them. Nested classes adapt WebView2 and Windows
 * APIs to the interfaces the router and device code consume.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using LordeLia.Devices;
using LordeLia.Native;

namespace LordeLia
{
  public sealed class NativeMessageHandler : IDisposable
  {
    private readonly WebView2 _webView;
    private readonly NativeMessageRouter _router;
    private readonly ExternalWebHost _externalWeb;
    private readonly DeviceBridgeSession? _devices;
    private readonly string _appOrigin;
    private readonly SmartCardMonitor _smartCards;
    private readonly DispatcherQueueTimer _smartCardTimer;

    internal NativeMessageHandler(
      WebView2 webView,
      PendingNotificationPathState pendingNotificationPathState,
      string appUrl)
    {
      _webView = webView;
      // A null origin makes the constructor throw, so every component below receives a non-null
      // origin.
      _appOrigin = ExternalWebSession.Origin(appUrl)
        ?? throw new ArgumentException("The app URL must have an HTTP(S) origin", nameof(appUrl));
      // Presence reads go through Task.Run so they run on the thread pool instead of the
      // dispatcher thread that raises timer ticks.
      _smartCards = new SmartCardMonitor(
        _appOrigin,
        () => Task.Run(SmartCardReader.ReadPresence),
        async script =>
        {
          // CoreWebView2 is only usable after AttachAsync has awaited EnsureCoreWebView2Async;
          // polling, and therefore this sink, only starts at the end of AttachAsync.
          await _webView.CoreWebView2.ExecuteScriptAsync(script);
        });
      _smartCardTimer = _webView.DispatcherQueue.CreateTimer();
      _smartCardTimer.Interval = TimeSpan.FromMilliseconds(750);
      // The handler returns to the dispatcher at its first await, so a tick every 750 ms can start
      // a poll while an earlier one is still pending.
      _smartCardTimer.Tick += async (_, _) => await _smartCards.PollAsync();
      // The router and AcceptExternalWebCallback share this one instance, so callbacks accepted
      // from outside reach the same session the page started.
      _externalWeb = new ExternalWebHost(
        webView,
        AppConfig.ExternalWebCallbackScheme,
        AppConfig.ExternalWebFixedCallbackUrls,
        _appOrigin,
        allowFileUploads: false);
      _router = new NativeMessageRouter(
        new WebViewScriptHost(webView),
        new WindowsNativeServices(),
        new ThermalPrinter.DefaultUsbPrinterApi(),
        pendingNotificationPathState,
        new NativeBridgeOptions(
          AppConfig.SupportsAppNotifications,
          AppConfig.WnsAzureAppId,
          AppConfig.WnsAzureObjectId,
          NativeBridgeOptions.DefaultPushEnvironment,
          _appOrigin),
        _externalWeb);
      // Without the device bridge, _devices stays null, no device bootstrap script is registered,
      // and every message goes to the router.
      if (AppConfig.SupportsDeviceBridge)
      {
        var consent = new WinUiDeviceConsent(webView);
        // The factory builds a new WindowsDeviceBackend on each call, while all of them share the
        // one consent object created above.
        _devices = new DeviceBridgeSession(
          _appOrigin,
          new WebViewDeviceResultHost(webView),
          () => new WindowsDeviceBackend(
            new WinRtWindowsDevicePlatform(),
            consent,
            null,
            null));
      }
    }

    public async Task AttachAsync()
    {
      await _webView.EnsureCoreWebView2Async();
      // These scripts apply to documents created after registration, so they must be added before
      // the page the bridge serves is loaded.
      await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
        NativeMessageRouter.BootstrapScript);
      await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
        ExternalWebSession.BuildBootstrapScript(_appOrigin));
      if (_devices is not null)
      {
        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
          DeviceWebBridgeContract.BuildBootstrapScript(_appOrigin));
      }
      _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
      // Each navigation start invalidates state in all three components before the new document
      // exists, keeping state from one page separate from the next.
      _webView.CoreWebView2.NavigationStarting += (_, _) =>
      {
        _smartCards.Invalidate();
        _externalWeb.Invalidate();
        _devices?.Invalidate();
      };
      _webView.CoreWebView2.NavigationCompleted += (core, args) =>
      {
        _smartCards.DocumentLoaded(core.Source, args.IsSuccess);
      };
      // The timer starts last, after the scripts and event handlers are in place.
      _smartCardTimer.Start();
    }

    public Task RefreshWnsChannelAsync() => _router.RefreshWnsChannelAsync();

    public bool AcceptExternalWebCallback(string callbackUrl) =>
      _externalWeb.Accept(callbackUrl);

    public void Dispose()
    {
      // Stopping the timer first prevents a tick from starting a new poll after the monitor has
      // been invalidated.
      _smartCardTimer.Stop();
      _smartCards.Invalidate();
      _devices?.Dispose();
      _externalWeb.Dispose();
    }

    private async void OnWebMessageReceived(
      CoreWebView2 sender,
      CoreWebView2WebMessageReceivedEventArgs args)
    {
      string raw;
      try
      {
        raw = args.TryGetWebMessageAsString();
      }
      catch (ArgumentException)
      {
        // The bridge posts JSON strings; a message posted as any other JavaScript type is dropped.
        return;
      }
      // HandleMessageAsync returns true when the device session consumed the message. False hands
      // the same raw text and source URL on to the router.
      if (
        _devices != null &&
        await _devices.HandleMessageAsync(raw, args.Source)
      )
      {
        return;
      }
      await _router.HandleMessageAsync(raw, args.Source);
    }

    private sealed class WebViewScriptHost(WebView2 webView) : IScriptHost
    {
      public async Task ExecuteScriptAsync(string script)
      {
        await webView.CoreWebView2.ExecuteScriptAsync(script);
      }
    }

    private sealed class WebViewDeviceResultHost(WebView2 webView) : IDeviceResultHost
    {
      public async Task PostResultAsync(string result, string expectedOrigin)
      {
        await webView.CoreWebView2.ExecuteScriptAsync(
          DeviceWebBridgeContract.BuildDeliveryScript(result, expectedOrigin));
      }
    }

    private sealed class WinUiDeviceConsent(WebView2 webView) : IDeviceConsent
    {
      public Task<bool> ConfirmAsync(
        DeviceConsentPrompt prompt,
        CancellationToken cancellationToken)
      {
        // On the UI thread the dialog is shown directly; from any other thread the work is
        // marshalled through the dispatcher.
        if (webView.DispatcherQueue.HasThreadAccess)
        {
          return ShowAsync(prompt, cancellationToken);
        }

        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside TrySetResult on the UI thread.
        var completion = new TaskCompletionSource<bool>(
          TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = webView.DispatcherQueue.TryEnqueue(async () =>
        {
          try
          {
            completion.TrySetResult(await ShowAsync(prompt, cancellationToken));
          }
          catch (Exception ex)
          {
            completion.TrySetException(ex);
          }
        });
        // A failed enqueue means the dialog can never be shown, so the caller gets the same
        // failure code as a missing XamlRoot.
        if (!queued)
        {
          throw new DeviceFailure("interactive_unavailable");
        }
        return completion.Task;
      }

      private async Task<bool> ShowAsync(
        DeviceConsentPrompt prompt,
        CancellationToken cancellationToken)
      {
        // A control without a XamlRoot is not in a live visual tree, and a ContentDialog cannot be
        // shown without one.
        if (webView.XamlRoot == null)
        {
          throw new DeviceFailure("interactive_unavailable");
        }
        var dialog = new ContentDialog
        {
          XamlRoot = webView.XamlRoot,
          Title = prompt.Title,
          Content = prompt.Message,
          PrimaryButtonText = prompt.AcceptLabel,
          CloseButtonText = "Cancel",
          DefaultButton = ContentDialogButton.Primary
        };
        // The cancellation callback may run on any thread, so Hide is queued to the dispatcher.
        // Disposing the registration when the method returns stops later cancellations from
        // touching a closed dialog.
        using var registration = cancellationToken.Register(() =>
          webView.DispatcherQueue.TryEnqueue(dialog.Hide));
        try
        {
          var result = await dialog.ShowAsync();
          // A dialog hidden by cancellation returns normally, so this check reports it as
          // cancellation instead of as the user declining.
          cancellationToken.ThrowIfCancellationRequested();
          return result == ContentDialogResult.Primary;
        }
        catch (COMException)
        {
          throw new DeviceFailure("interactive_unavailable");
        }
      }
    }

    /// <summary>
    /// Each member forwards to a Windows API or printer helper. The router depends only on
    /// INativeServices, not on these platform calls.
    /// </summary>
    private sealed class WindowsNativeServices : INativeServices
    {
      public void SetBadgeCounter(int count)
      {
        Microsoft.Windows.BadgeNotifications.BadgeNotificationManager.Current
          .SetBadgeAsCount((uint)count);
      }

      public void ClearBadgeCounter()
      {
        Microsoft.Windows.BadgeNotifications.BadgeNotificationManager.Current
          .ClearBadge();
      }

      public Task<string?> AcquireWnsChannelAsync(
        string azureAppId,
        string azureObjectId)
      {
        return WnsChannel.AcquireAsync(azureAppId, azureObjectId);
      }

      public async Task RemoveAllNotificationsAsync()
      {
        await Microsoft.Windows.AppNotifications.AppNotificationManager.Default
          .RemoveAllAsync();
      }

      public Task<List<BluetoothPrinterEntry>> EnumerateBluetoothPrintersForPickerAsync()
      {
        return BluetoothPrinter.EnumerateBluetoothPrintersForPickerAsync();
      }

      public Task PrintEscposBluetoothAsync(string mac, byte[] bytes)
      {
        return BluetoothPrinter.PrintEscposBluetoothAsync(mac, bytes);
      }

      public Task PrintEscposBleAsync(string mac, byte[] bytes)
      {
        return BluetoothPrinter.PrintEscposBleAsync(mac, bytes);
      }

      public Task PrintEscposTcpAsync(string ip, int port, byte[] bytes)
      {
        return ThermalPrinter.PrintEscposTcpAsync(ip, port, bytes, 5000);
      }

      public ISmartCardSession ConnectSmartCard(string readerName)
      {
        return SmartCardReader.ConnectFirst(readerName);
      }

      public void Identify(JsonNode? metadata)
      {
        Native.Identify.Apply(metadata);
      }
    }
  }
}
