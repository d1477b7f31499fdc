/*
 * Receives JSON messages that a page posts through the webview, calls the matching hardware or
 * system service, and answers by running a script that passes a JSON reply to the page's
 * registered callback. HandleMessageAsync first drops messages whose source is not the app origin,
 * then asks the notification policy whether the type may be handled, then switches on the "type"
 * field to one private handler per message. Each handler catches its own failures and turns them
 * into a reply, usually an "error" or a request-specific failure message. Open smart-card sessions
 * live in a dictionary shared across calls, keyed by generated IDs and guarded by a single lock.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using LordeLia.Native;
using static LordeLia.Native.ThermalPrinter;

namespace LordeLia;

/// <summary>
/// Frontend of <c>window.electron</c>: every
/// <c>window.chrome.webview.postMessage</c> arrives here and every
/// <c>window.NativeMessageHandler.onReceiveMessage</c> call is built here.
/// It touches the webview through <see cref="IScriptHost"/> and the hardware
/// through <see cref="INativeServices"/>.
/// </summary>
internal sealed class NativeMessageRouter
{
    /// <summary>
    /// Script that defines <c>window.electron</c> for the page.
    /// </summary>
    public const string BootstrapScript = """
    (function () {
      if (window.electron) return;
      const post = (type, args) => {
        try {
          window.chrome.webview.postMessage(JSON.stringify(
            Object.assign({ type }, args || {})
          ));
        } catch (e) {
          console.error('window.electron.' + type + ' failed', e);
        }
      };
      window.electron = {
        badgeCounter: (args) => post('badgeCounter', args),
        clearPushNotifications: () => post('clearPushNotifications'),
        findPrinters: () => post('findPrinters'),
        findBluetoothPrintersForPicker: () =>
          post('findBluetoothPrintersForPicker'),
        getNativeVesion: () => post('getNativeVesion'),
        identify: (metadata) => post('identify', { metadata }),
        print: (bytes, printer) => post('print', { bytes, printer }),
        requestPushNotificationsPermission: () =>
          post('requestPushNotificationsPermission'),
        smartCardBeginSession: (args) =>
          post('smartCardBeginSession', args),
        smartCardEndSession: (args) =>
          post('smartCardEndSession', args),
        smartCardTransmit: (args) =>
          post('smartCardTransmit', args),
      };
    })();
    """;

    /// <summary>
    /// Raw TCP printing port used when the printer description omits one.
    /// </summary>
    public const int DefaultTcpPort = 9100;

    /// <summary>
    /// The <c>window.electron</c> message types the bridge knows about. The
    /// type travels on the wire as <c>{ "type": "print", ... }</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> MessageTypes =
    [
        "badgeCounter",
        "requestPushNotificationsPermission",
        "clearPushNotifications",
        "findPrinters",
        "findBluetoothPrintersForPicker",
        "print",
        "identify",
        "smartCardBeginSession",
        "smartCardTransmit",
        "smartCardEndSession",
        "getNativeVesion",
        "externalWeb",
    ];

    // Wire keys are camelCase.
    private static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Script executor for the webview; every reply reaches the page through it via SendAsync.
    /// </summary>
    private readonly IScriptHost _host;
    private readonly INativeServices _services;
    private readonly IUsbPrinterApi _usbPrinters;
    private readonly PendingNotificationPathState _pendingNotificationPathState;
    private readonly NativeBridgeOptions _options;
    private readonly IExternalWebBridge? _externalWeb;
    /// <summary>
    /// Open smart-card sessions keyed by the 32-digit hex ID handed to the page; an entry lives
    /// from smartCardBeginSession until smartCardEndSession removes it.
    /// </summary>
    private readonly Dictionary<string, ISmartCardSession> _smartCardSessions = [];
    /// <summary>
    /// Guards every read and write of _smartCardSessions, because connect and transmit run on
    /// thread-pool threads through Task.Run.
    /// </summary>
    private readonly object _smartCardLock = new();

    /// <summary>
    /// Only externalWeb may be null; without it "externalWeb" messages are ignored.
    /// </summary>
    public NativeMessageRouter(
        IScriptHost host,
        INativeServices services,
        IUsbPrinterApi usbPrinters,
        PendingNotificationPathState pendingNotificationPathState,
        NativeBridgeOptions options,
        IExternalWebBridge? externalWeb = null)
    {
        _host = host;
        _services = services;
        _usbPrinters = usbPrinters;
        _pendingNotificationPathState = pendingNotificationPathState;
        _options = options;
        _externalWeb = externalWeb;
    }

    /// <summary>Number of open smart-card sessions.</summary>
    public int OpenSmartCardSessionCount
    {
        // Read under the lock so the count cannot be taken while a session is being added or
        // removed.
        get { lock (_smartCardLock) return _smartCardSessions.Count; }
    }

    /// <summary>
    /// Entry point for one posted message; sourceUrl is the posting page's URL, and null is treated
    /// as an empty string, which then has to pass the same-origin check.
    /// </summary>
    public async Task HandleMessageAsync(string raw, string? sourceUrl = null)
    {
        // Printers, smart cards and push serve the app's own pages only; a message posted by a page
        // from any other origin is dropped unanswered.
        if (!ExternalWebSession.SameOrigin(_options.AppOrigin, sourceUrl ?? string.Empty))
            return;

        try
        {
            // Malformed JSON throws here and is reported to the page as an "error" message by the
            // outer catch.
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // A missing or non-string "type" becomes an empty string, so the policy check and the
            // switch decide what happens to it rather than an exception.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? string.Empty : string.Empty;

            // Messages the policy rejects are dropped; a push permission
            // request gets an explicit failure.
            if (!AppNotificationBridgePolicy.CanHandleMessage(_options.SupportsAppNotifications, type))
            {
                // Only the permission request gets a reply when rejected, so the page does not
                // wait forever for a pushToken; other rejected types are dropped silently.
                if (type == "requestPushNotificationsPermission")
                {
                    await SendAsync(new
                    {
                        type = "pushRegistrationFailed",
                        error = "Push notifications are not supported by this Windows app.",
                    });
                }
                return;
            }

            // Types not listed here, including the empty string, fall through with no reply.
            switch (type)
            {
                case "badgeCounter":
                    await HandleBadgeCounterAsync(root);
                    break;
                case "requestPushNotificationsPermission":
                    await HandleRequestPushAsync();
                    break;
                case "clearPushNotifications":
                    await HandleClearPushNotificationsAsync();
                    break;
                case "findPrinters":
                    await HandleFindPrintersAsync();
                    break;
                case "findBluetoothPrintersForPicker":
                    await HandleFindBluetoothPrintersForPickerAsync();
                    break;
                case "print":
                    await HandlePrintAsync(root);
                    break;
                case "identify":
                    HandleIdentify(root);
                    break;
                case "smartCardBeginSession":
                    await HandleSmartCardBeginSessionAsync(root);
                    break;
                case "smartCardTransmit":
                    await HandleSmartCardTransmitAsync(root);
                    break;
                case "smartCardEndSession":
                    await HandleSmartCardEndSessionAsync(root);
                    break;
                case "getNativeVesion":
                    // The version comes from the assembly holding this class; if it has none,
                    // "version" is serialized as null.
                    await SendAsync(new
                    {
                        type = "getNativeVesion",
                        version = typeof(NativeMessageRouter).Assembly.GetName().Version?.ToString(),
                    });
                    break;
                case "externalWeb":
                    // The origin gate above already limits this to the app's own pages.
                    if (_externalWeb is { } externalWeb
                        && root.TryGetProperty("payload", out var payloadEl)
                        && payloadEl.ValueKind == JsonValueKind.String
                        && payloadEl.GetString() is { Length: <= ExternalWebSession.MaximumMessageLength } payload)
                    {
                        await externalWeb.HandleMessageAsync(payload);
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            // Catches parse failures and any exception a handler lets escape, sending its
            // description as an "error" message.
            await SendErrorAsync(Describe(exception));
        }
    }

    /// <summary>
    /// Badge requests carry a string requestId, unlike the numeric one used by smart cards; it is
    /// echoed as null when absent or not a string.
    /// </summary>
    private async Task HandleBadgeCounterAsync(JsonElement root)
    {
        var requestId = root.TryGetProperty("requestId", out var requestIdElement)
            && requestIdElement.ValueKind == JsonValueKind.String
                ? requestIdElement.GetString()
                : null;
        // Default result for anything not recognised below: an unknown action, a missing count, or
        // a count of -1 or 2.5 all yield "invalid-count".
        var status = "invalid-count";

        try
        {
            var action = root.TryGetProperty("action", out var actionElement)
                && actionElement.ValueKind == JsonValueKind.String
                    ? actionElement.GetString()
                    : null;
            if (action == "capabilities")
            {
                status = "available";
            }
            else if (action == "set"
                && root.TryGetProperty("count", out var countElement)
                && countElement.ValueKind == JsonValueKind.Number
                && countElement.TryGetInt32(out var count)
                && count >= 0)
            {
                // A count of zero clears the badge instead of setting it to 0; for example count 3
                // calls SetBadgeCounter(3) and reports "applied".
                if (count == 0)
                    _services.ClearBadgeCounter();
                else
                    _services.SetBadgeCounter(count);
                status = "applied";
            }
        }
        catch (Exception)
        {
            // Any exception from the badge service is reported as "failed" instead of escaping to
            // the router's generic error path.
            status = "failed";
        }

        // A result is sent in every case, so the page can always match its requestId to a status.
        await SendAsync(new
        {
            type = "badgeCounterResult",
            requestId,
            status,
            driver = "numeric",
            applyWhileFocused = false,
            reAssertWhenVisible = "not-required",
        });
    }

    /// <summary>Re-acquires the WNS channel without reporting failures to the
    /// page.</summary>
    public Task RefreshWnsChannelAsync()
    {
        // When app notifications are unsupported this completes immediately without touching WNS.
        return _options.SupportsAppNotifications
            ? HandleRequestPushAsync(reportFailure: false)
            : Task.CompletedTask;
    }

    // "Registration" is acquiring the WNS channel.
    private async Task HandleRequestPushAsync(bool reportFailure = true)
    {
        try
        {
            // Acquiring the channel is the whole registration; its URI is the token the page
            // receives.
            var channelUri = await _services.AcquireWnsChannelAsync(
                _options.WnsAzureAppId,
                _options.WnsAzureObjectId);
            // A blank URI is turned into an exception so it follows the same failure path as a
            // failed acquisition.
            if (string.IsNullOrWhiteSpace(channelUri))
                throw new InvalidOperationException("WNS returned an empty channel URI");

            await SendAsync(new
            {
                type = "pushToken",
                token = channelUri,
                platform = "WNS",
                environment = _options.PushEnvironment,
                registration = "entra",
            });
        }
        catch (Exception exception)
        {
            // Background refreshes pass false, so a failed refresh sends nothing to the page.
            if (reportFailure)
            {
                await SendAsync(new
                {
                    type = "pushPermissionDenied",
                    error = "WNS channel unavailable: " + Describe(exception),
                });
            }
        }
    }

    /// <summary>
    /// Both steps run even if the first fails, and each failure becomes its own "error" message; on
    /// success nothing is sent.
    /// </summary>
    private async Task HandleClearPushNotificationsAsync()
    {
        var errors = new List<string>();
        try
        {
            _pendingNotificationPathState.Clear();
        }
        catch (Exception exception)
        {
            errors.Add("Clearing the pending notification route failed: " + Describe(exception));
        }
        try
        {
            await _services.RemoveAllNotificationsAsync();
        }
        catch (Exception exception)
        {
            errors.Add("Clearing Windows notifications failed: " + Describe(exception));
        }
        foreach (var error in errors)
            await SendErrorAsync(error);
    }

    // Lists the installed USB printers.
    private async Task HandleFindPrintersAsync()
    {
        try
        {
            // Enumeration is synchronous and runs on the caller's thread.
            var printers = ThermalPrinter.EnumerateUsbPrinters(_usbPrinters);
            await SendAsync(new { type = "findPrinters", printers });
        }
        catch (Exception exception)
        {
            await SendErrorAsync("findPrinters failed: " + Describe(exception));
        }
    }

    /// <summary>
    /// Every handler formats exception text through this one helper, so all error strings share the
    /// same format.
    /// </summary>
    internal static string Describe(Exception exception)
        => BluetoothPrinter.DescribeFailure(exception);

    private async Task HandleFindBluetoothPrintersForPickerAsync()
    {
        try
        {
            var printers = await _services.EnumerateBluetoothPrintersForPickerAsync();
            await SendAsync(new { type = "bluetoothPrintersDiscovered", printers });
        }
        catch (Exception exception)
        {
            // After the error, an empty list is still sent so a picker waiting for
            // "bluetoothPrintersDiscovered" always gets an answer.
            await SendErrorAsync("Bluetooth printer scan failed: " + Describe(exception));
            await SendAsync(new
            {
                type = "bluetoothPrintersDiscovered",
                printers = Array.Empty<BluetoothPrinterEntry>(),
            });
        }
    }

    /// <summary>
    /// Chooses one transport from the "printer" object: network first, then Bluetooth, and USB for
    /// everything else.
    /// </summary>
    private async Task HandlePrintAsync(JsonElement root)
    {
        try
        {
            // A missing "bytes" field gives an empty array, which is rejected below; an invalid
            // base64 string throws and is reported as "print failed".
            var bytes = root.TryGetProperty("bytes", out var bytesElement)
                ? ReadBytes(bytesElement)
                : Array.Empty<byte>();
            var target = PrintTarget.Read(root);
            // Nothing is sent to any printer with an empty payload, and a successful print sends
            // no reply.
            if (bytes.Length == 0)
            {
                await SendErrorAsync("print: empty bytes payload");
                return;
            }

            // Needs connection "ETHERNET_WIFI" (any case) and a non-blank ip; a network connection
            // without an ip falls through to the Bluetooth and USB checks.
            if (target.IsNetwork)
            {
                // ESC/POS over raw TCP; the port defaults to 9100 when unset.
                await _services.PrintEscposTcpAsync(target.Ip!, target.Port, bytes);
                return;
            }

            if (target.IsBluetooth)
            {
                // Bluetooth thermal printer, classic or Low Energy.
                var address = target.Mac ?? string.Empty;
                // transport "BLE" selects Low Energy; any other or missing transport uses classic
                // Bluetooth, and a missing mac is passed on as an empty string.
                await (target.IsLowEnergy
                    ? _services.PrintEscposBleAsync(address, bytes)
                    : _services.PrintEscposBluetoothAsync(address, bytes));
                return;
            }

            // USB thermal printer.
            ThermalPrinter.PrintRaw(target.UsbIdentifier, bytes, _usbPrinters);
        }
        catch (Exception exception)
        {
            // Covers failures from every transport, including USB.
            await SendErrorAsync("print failed: " + Describe(exception));
        }
    }

    /// <summary>
    /// Gets no reply in any case, whether it succeeds or fails.
    /// </summary>
    private void HandleIdentify(JsonElement root)
    {
        try
        {
            JsonNode? metadata = null;
            if (root.TryGetProperty("metadata", out var element))
            {
                // Copied into a JsonNode through its raw text because the JsonElement belongs to
                // the JsonDocument that HandleMessageAsync disposes; a JSON null becomes a null
                // node.
                metadata = JsonNode.Parse(element.GetRawText());
            }

            _services.Identify(metadata);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// A null readerName is passed on unchanged, letting the service choose the reader.
    /// </summary>
    private async Task HandleSmartCardBeginSessionAsync(JsonElement root)
    {
        var requestId = GetRequestId(root);
        try
        {
            var readerName = ReadOptionalString(root, "readerName");
            // Connecting can block; keep it off the bridge pump.
            var session = await Task.Run(() => _services.ConnectSmartCard(readerName));
            // The "N" format gives 32 hex digits with no hyphens, and it is the only handle the
            // page gets for later calls.
            var sessionId = Guid.NewGuid().ToString("N");
            // The session is stored before the reply is sent, so a transmit sent right after
            // "smartCardSessionStarted" can find it.
            lock (_smartCardLock)
            {
                _smartCardSessions[sessionId] = session;
            }

            await SendAsync(new
            {
                type = "smartCardSessionStarted",
                requestId,
                sessionId,
                readerName = session.ReaderName,
            });
        }
        catch (Exception exception)
        {
            // Failures echo the numeric requestId, which is 0 when the request carried none.
            await SendSmartCardRequestFailedAsync(requestId, Describe(exception));
        }
    }

    /// <summary>
    /// The APDU may be a JSON array of numbers or a base64 string, as read by ReadBytes.
    /// </summary>
    private async Task HandleSmartCardTransmitAsync(JsonElement root)
    {
        var requestId = GetRequestId(root);
        try
        {
            var sessionId = ReadOptionalString(root, "sessionId") ?? string.Empty;
            var apdu = root.TryGetProperty("apdu", out var apduElement)
                ? ReadBytes(apduElement)
                : Array.Empty<byte>();
            // The sessionId is checked before the APDU, so a request missing both reports the
            // missing sessionId.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new InvalidOperationException("Missing smart-card sessionId");
            }
            if (apdu.Length == 0)
            {
                throw new InvalidOperationException("Missing smart-card APDU");
            }

            // The lock is held for the whole Transmit, so an end-session call cannot dispose the
            // session mid-exchange; this also makes transmits on all sessions run one at a time.
            var response = await Task.Run(() =>
            {
                lock (_smartCardLock)
                {
                    if (!_smartCardSessions.TryGetValue(sessionId, out var session))
                    {
                        throw new InvalidOperationException("Smart card session not found");
                    }

                    return session.Transmit(apdu);
                }
            });
            // Widened to ints because System.Text.Json writes a byte[] as a base64 string, while
            // the page receives a number array such as [144, 0].
            var bytes = response.Select(static value => (int)value).ToArray();
            await SendAsync(new
            {
                type = "smartCardTransmitted",
                requestId,
                bytes,
            });
        }
        catch (Exception exception)
        {
            await SendSmartCardRequestFailedAsync(requestId, Describe(exception));
        }
    }

    private async Task HandleSmartCardEndSessionAsync(JsonElement root)
    {
        var requestId = GetRequestId(root);
        try
        {
            var sessionId = ReadOptionalString(root, "sessionId") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new InvalidOperationException("Missing smart-card sessionId");
            }

            ISmartCardSession? session = null;
            lock (_smartCardLock)
            {
                // An unknown or already-ended sessionId is not an error: nothing is disposed and
                // "smartCardSessionEnded" is still sent.
                if (_smartCardSessions.Remove(sessionId, out var active))
                {
                    session = active;
                }
            }

            // Disposed outside the lock so a slow disconnect does not block other sessions'
            // lookups.
            session?.Dispose();
            await SendAsync(new
            {
                type = "smartCardSessionEnded",
                requestId,
                sessionId,
            });
        }
        catch (Exception exception)
        {
            await SendSmartCardRequestFailedAsync(requestId, Describe(exception));
        }
    }

    /// <summary>
    /// Smart-card requests use a numeric requestId and default to 0 when it is missing or not a
    /// number.
    /// </summary>
    private static int GetRequestId(JsonElement root)
        => root.TryGetProperty("requestId", out var requestIdElement)
            && requestIdElement.ValueKind == JsonValueKind.Number
            ? requestIdElement.GetInt32()
            : 0;

    /// <summary>
    /// Returns null both when the property is missing and when it is not a JSON string, so a number
    /// given for "name" reads as absent.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, string name)
        => element.TryGetProperty(name, out var child)
            && child.ValueKind == JsonValueKind.String
            ? child.GetString()
            : null;

    /// <summary>
    /// Shared by print bytes and smart-card APDUs; for example [27, 64] and the base64 "G0A=" both
    /// give the bytes 0x1B 0x40.
    /// </summary>
    internal static byte[] ReadBytes(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            // An array of byte values.
            var values = new List<byte>(element.GetArrayLength());
            foreach (var item in element.EnumerateArray())
                values.Add((byte)item.GetInt32());
            return [.. values];
        }

        // Any other JSON kind, such as an object or null, gives an empty array, which the callers
        // then reject as missing.
        if (element.ValueKind != JsonValueKind.String)
            return [];

        // Otherwise a base64 string.
        return Convert.FromBase64String(element.GetString()!);
    }

    private Task SendSmartCardRequestFailedAsync(int requestId, string error)
        => SendAsync(new
        {
            type = "smartCardRequestFailed",
            requestId,
            error,
        });

    /// <summary>
    /// Uses camelCase keys; anonymous message types already use lower-case names, so they pass
    /// through unchanged.
    /// </summary>
    internal static string SerializeMessage(object message)
    {
        return JsonSerializer.Serialize(message, WireOptions);
    }

    /// <summary>Delivery script: no-op unless the page registered its
    /// callback.</summary>
    internal static string BuildDeliveryScript(string json)
    {
        // The JSON text is spliced in as a JavaScript expression, since a JSON object is a valid
        // JS object literal; the try/catch keeps an exception from the page's handler inside the
        // page.
        return
            "(function(){ try { if (window.NativeMessageHandler && " +
            "window.NativeMessageHandler.onReceiveMessage) " +
            "{ window.NativeMessageHandler.onReceiveMessage(" + json +
            "); } } catch (e) { console.error('onReceiveMessage threw', e); } })();";
    }

    /// <summary>
    /// Completes when the host has run the script; the task does not wait for the page to process
    /// the message.
    /// </summary>
    private Task SendAsync(object message)
        => _host.ExecuteScriptAsync(BuildDeliveryScript(SerializeMessage(message)));

    private Task SendErrorAsync(string error)
        => SendAsync(new { type = "error", error });

    /// <summary>
    /// Printer description sent with "print"; the flags below turn it into a transport choice.
    /// </summary>
    private readonly record struct PrintTarget(
        string? Name,
        string? PortName,
        string? UsbDeviceId,
        string? Connection,
        string? Ip,
        string? Mac,
        string? Transport,
        int Port)
    {
        public static PrintTarget Read(JsonElement root)
        {
            if (!root.TryGetProperty("printer", out var printer)
                || printer.ValueKind != JsonValueKind.Object)
            {
                // With no "printer" object every field is null, so neither the network nor the
                // Bluetooth check matches and the job goes to USB with a null identifier.
                return new PrintTarget(null, null, null, null, null, null, null, DefaultTcpPort);
            }

            return new PrintTarget(
                ReadOptionalString(printer, "name"),
                ReadOptionalString(printer, "portName"),
                ReadOptionalString(printer, "usbDeviceId"),
                ReadOptionalString(printer, "connection"),
                ReadOptionalString(printer, "ip"),
                ReadOptionalString(printer, "mac"),
                ReadOptionalString(printer, "transport"),
                printer.TryGetProperty("port", out var portElement)
                    && portElement.ValueKind == JsonValueKind.Number
                        ? portElement.GetInt32()
                        : DefaultTcpPort);
        }

        /// <summary>
        /// Both conditions are required; a Bluetooth printer with an ip set is still not treated as
        /// a network one.
        /// </summary>
        public bool IsNetwork
            => string.Equals(Connection, "ETHERNET_WIFI", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(Ip);

        public bool IsBluetooth
            => string.Equals(Connection, "BLUETOOTH", StringComparison.OrdinalIgnoreCase);

        public bool IsLowEnergy
            => string.Equals(Transport, "BLE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Picks the first non-blank of portName, usbDeviceId, then name; for example a blank
        /// portName with usbDeviceId "X" gives "X", and Name is returned as is even if blank.
        /// </summary>
        public string? UsbIdentifier
            => !string.IsNullOrWhiteSpace(PortName)
                ? PortName
                : !string.IsNullOrWhiteSpace(UsbDeviceId)
                    ? UsbDeviceId
                    : Name;
    }
}
