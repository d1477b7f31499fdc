/*
 * Handles JSON messages from the web app that ask for configuration, cancellation or opening a URL
 * in an external browser. It tracks at most one pending open request, with its allowed callback
 * URL and deadline. Receive parses and routes each message, and Open records the pending request.
 * Accept, Expire, Fail or a cancel message then end that request through Finish, which clears the
 * pending state and builds the reply. A request id can open only once until Invalidate clears the
 * history. Static helpers compute origins, turn loopback HTTP request lines into callback URLs,
 * and build the scripts that install the page-side bridge and deliver replies.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LordeLia;

internal sealed class ExternalWebSession
{
    public const int MaximumMessageLength = 20_000;
    public const int MaximumUrlLength = 8192;
    public const int MinimumTimeoutMilliseconds = 100;
    public const int MaximumTimeoutMilliseconds = 600_000;
    private readonly string _callbackScheme;
    private readonly string? _callbackBaseUrl;
    private readonly HashSet<string> _fixedCallbackUrls;
    private readonly string _appOrigin;
    private readonly bool _development;
    /// <summary>
    /// Holds every id that has opened. Open refuses a repeated id even after its request has ended,
    /// so each id-derived callback URL serves one request.
    /// </summary>
    private readonly HashSet<string> _usedRequestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Non-null while one request is in flight. Finish sets it back to null.
    /// </summary>
    private PendingRequest? _pending;

    public ExternalWebSession(
        string callbackScheme,
        IEnumerable<string> fixedCallbackUrls,
        string appOrigin,
        bool development,
        string? callbackBaseUrl = null)
    {
        _callbackScheme = callbackScheme;
        _callbackBaseUrl = NormalizeLoopbackBaseUrl(callbackBaseUrl);
        _fixedCallbackUrls = new HashSet<string>(fixedCallbackUrls, StringComparer.Ordinal);
        _appOrigin = appOrigin;
        _development = development;
    }

    public ExternalWebAction Receive(string raw, DateTimeOffset now)
    {
        // Empty or oversized messages get no reply at all.
        if (string.IsNullOrEmpty(raw) || raw.Length > MaximumMessageLength)
        {
            return ExternalWebAction.None;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ExternalWebAction.None;
            }

            var requestId = ReadString(root, "requestId");
            if (!ValidRequestId(requestId))
            {
                return ExternalWebAction.None;
            }

            // The request id is validated before dispatch, so every reply echoes a well-formed id.
            // Unknown actions are ignored.
            return ReadString(root, "action") switch
            {
                "configuration" => new ExternalWebAction(ConfigurationResponse(requestId!)),
                "cancel" => Cancel(requestId!),
                "open" => Open(root, requestId!, now),
                _ => ExternalWebAction.None,
            };
        }
        catch (JsonException)
        {
            return ExternalWebAction.None;
        }
        catch (InvalidOperationException)
        {
            return ExternalWebAction.None;
        }
    }

    public (bool Accepted, JsonObject? Response) Accept(string callbackUrl, DateTimeOffset now)
    {
        // Matching ignores any query or fragment on the incoming URL. A URL that does not match
        // leaves the pending request untouched.
        if (_pending is null || !MatchesCallback(_pending.CallbackUrl, callbackUrl))
        {
            return (false, null);
        }

        // A matching callback at or after the deadline still ends the request, but it reports
        // timeout and leaves out the URL. For example, a request opened at t with timeoutMs 5000
        // that gets its callback at t+5000 ms reports timeout.
        var expired = now >= _pending.Deadline;
        return (true, Finish(expired ? "timeout" : "callback", expired ? null : callbackUrl));
    }

    public JsonObject? Expire(string requestId)
    {
        // Only the pending id is ended. A stale or unknown id returns null and changes nothing.
        return _pending?.RequestId == requestId ? Finish("timeout") : null;
    }

    public JsonObject? Fail(string requestId)
    {
        return _pending?.RequestId == requestId ? Finish("error") : null;
    }

    public void Invalidate()
    {
        // The used-id history is also cleared, so earlier ids can open again.
        _pending = null;
        _usedRequestIds.Clear();
    }

    public static string? Origin(string rawUrl)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Host) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        // IPv6 hosts are trimmed and rebracketed so they come out in one form. IdnHost turns
        // internationalized names into their ASCII form, so both sides of SameOrigin compare
        // equal.
        var host = uri.HostNameType == UriHostNameType.IPv6
            ? "[" + uri.Host.Trim('[', ']') + "]"
            : uri.IdnHost;
        var port = uri.IsDefaultPort ? string.Empty : $":{uri.Port}";
        return uri.Scheme.ToLowerInvariant() + "://" + host.ToLowerInvariant() + port;
    }

    public static bool SameOrigin(string expectedOrigin, string sourceUrl) =>
        string.Equals(expectedOrigin, Origin(sourceUrl), StringComparison.Ordinal);

    private ExternalWebAction Cancel(string requestId)
    {
        return _pending?.RequestId == requestId
            ? new ExternalWebAction(Finish("cancelled"))
            : ExternalWebAction.None;
    }

    private ExternalWebAction Open(JsonElement root, string requestId, DateTimeOffset now)
    {
        var url = ReadString(root, "url");
        var callbackUrl = ReadString(root, "callbackUrl");
        // timeoutMs must be a JSON number that fits an Int32, so fractional or huge values fail
        // here. A second open while one is pending is refused, and so is a reused id.
        if (!root.TryGetProperty("timeoutMs", out var timeout) ||
            timeout.ValueKind != JsonValueKind.Number ||
            !timeout.TryGetInt32(out var timeoutMilliseconds) ||
            !ValidOpenRequest(requestId, url, callbackUrl, timeoutMilliseconds) ||
            _pending is not null ||
            _usedRequestIds.Contains(requestId))
        {
            return new ExternalWebAction(ErrorResponse(requestId, "Invalid request, browser busy, or callback already used"));
        }

        // The id is recorded before the pending state is set. The deadline is now plus timeoutMs.
        // The action carries no reply; the page hears back later, when Finish runs.
        _usedRequestIds.Add(requestId);
        _pending = new PendingRequest(requestId, callbackUrl!, now.AddMilliseconds(timeoutMilliseconds));
        return new ExternalWebAction(null, url, requestId, timeoutMilliseconds);
    }

    private bool ValidOpenRequest(
        string requestId,
        string? rawUrl,
        string? callbackUrl,
        int timeoutMilliseconds)
    {
        // The timeout must lie within 100 to 600000 ms. The target URL must be at most
        // MaximumUrlLength characters and contain no backslash, whitespace or control character.
        // It must be absolute, have a host and carry no user info.
        if (timeoutMilliseconds < MinimumTimeoutMilliseconds ||
            timeoutMilliseconds > MaximumTimeoutMilliseconds ||
            string.IsNullOrEmpty(rawUrl) ||
            rawUrl.Length > MaximumUrlLength ||
            rawUrl.Any(character => character == '\\' || char.IsWhiteSpace(character) || char.IsControl(character)) ||
            !Uri.TryCreate(rawUrl, UriKind.Absolute, out var url) ||
            string.IsNullOrEmpty(url.Host) ||
            !string.IsNullOrEmpty(url.UserInfo))
        {
            return false;
        }

        // The callback must equal this id's dynamic URL exactly, or be one of the configured fixed
        // URLs.
        var dynamicCallback = DynamicCallbackUrl(requestId);
        if (!string.Equals(callbackUrl, dynamicCallback, StringComparison.Ordinal) &&
            (callbackUrl is null || !_fixedCallbackUrls.Contains(callbackUrl)))
        {
            return false;
        }
        // HTTPS targets always pass. Plain HTTP passes only in development and only to the app's
        // own origin.
        return url.Scheme == Uri.UriSchemeHttps ||
            (_development && url.Scheme == Uri.UriSchemeHttp && SameOrigin(_appOrigin, rawUrl));
    }

    private JsonObject ConfigurationResponse(string requestId)
    {
        // Sorting by ordinal gives the same list order on every call, whatever order the set
        // holds.
        var callbacks = new JsonArray(
            _fixedCallbackUrls.OrderBy(value => value, StringComparer.Ordinal)
                .Select(value => JsonValue.Create(value)!)
                .ToArray());

        var response = new JsonObject
        {
            ["requestId"] = requestId,
            ["status"] = "configuration",
            ["callbackScheme"] = _callbackScheme,
            ["fixedCallbackUrls"] = callbacks,
        };
        if (_callbackBaseUrl is not null)
        {
            response["callbackBaseUrl"] = _callbackBaseUrl;
        }
        return response;
    }

    private string DynamicCallbackUrl(string requestId) => _callbackBaseUrl is null
        ? _callbackScheme + "://callback/" + requestId
        : _callbackBaseUrl + "/callback/" + requestId;

    private static string? NormalizeLoopbackBaseUrl(string? rawUrl)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp ||
            !string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal) ||
            uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }
        return uri.GetLeftPart(UriPartial.Authority);
    }

    private JsonObject Finish(string status, string? url = null)
    {
        // Callers must confirm that _pending is non-null first. The state is cleared before the
        // reply is built, so any later callback or cancel for this id finds nothing.
        var requestId = _pending!.RequestId;
        _pending = null;
        var response = new JsonObject { ["requestId"] = requestId, ["status"] = status };
        if (url is not null)
        {
            response["url"] = url;
        }
        if (status == "error")
        {
            response["error"] = "Could not open external browser";
        }
        return response;
    }

    private static JsonObject ErrorResponse(string requestId, string error) => new()
    {
        ["requestId"] = requestId,
        ["status"] = "error",
        ["error"] = error,
    };

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool ValidRequestId(string? requestId)
    {
        // The id must be exactly 32 lowercase hex characters; uppercase letters fail.
        return requestId is { Length: 32 } &&
            requestId.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static bool MatchesCallback(string expected, string? actual)
    {
        if (actual is null || actual.Length > MaximumUrlLength)
        {
            return false;
        }
        var separator = actual.IndexOfAny(['?', '#']);
        var baseValue = separator < 0 ? actual : actual[..separator];
        return string.Equals(expected, baseValue, StringComparison.Ordinal);
    }

    public static string? CallbackUrlFromLoopbackRequest(string? callbackBaseUrl, string requestLine)
    {
        var baseUrl = NormalizeLoopbackBaseUrl(callbackBaseUrl);
        // This expects a line such as "GET /callback/<id>?x=1 HTTP/1.1". The extra 16 characters
        // leave room for "GET " and the version suffix.
        if (baseUrl is null ||
            string.IsNullOrEmpty(requestLine) ||
            requestLine.Length > MaximumUrlLength + 16 ||
            !requestLine.StartsWith("GET ", StringComparison.Ordinal))
        {
            return null;
        }
        var suffixLength = requestLine.EndsWith(" HTTP/1.1", StringComparison.Ordinal)
            ? " HTTP/1.1".Length
            : requestLine.EndsWith(" HTTP/1.0", StringComparison.Ordinal)
                ? " HTTP/1.0".Length
                : 0;
        if (suffixLength == 0)
        {
            return null;
        }
        // This drops "GET " and the version, leaving the request target.
        var path = requestLine[4..^suffixLength];
        // The target must start with a single slash, since "//" could be read as another authority
        // once appended. The SameOrigin check confirms that the combined URL stays on the loopback
        // base.
        if (path.Length == 0 ||
            path.Length > MaximumUrlLength ||
            path[0] != '/' ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            path.Any(character => character == '\\' || char.IsWhiteSpace(character) || char.IsControl(character)) ||
            !Uri.TryCreate(baseUrl + path, UriKind.Absolute, out var uri) ||
            !SameOrigin(baseUrl, uri.AbsoluteUri))
        {
            return null;
        }
        return uri.AbsoluteUri;
    }

    public static string BuildBootstrapScript(string appOrigin)
    {
        // Serializing turns the origin into a quoted JavaScript string literal.
        var originLiteral = JsonSerializer.Serialize(appOrigin);
        // The bridge is installed only in the top-level frame at the app origin. Its postMessage
        // drops non-string or oversized payloads and wraps the rest as
        // {type:'externalWeb',payload} for the host's webview channel.
        return
            "(function(origin){" +
            "if(window.top!==window||window.location.origin!==origin)return;" +
            "window.nativeExternalWeb={" +
            "postMessage:function(payload){if(typeof payload!=='string'||payload.length>" +
                MaximumMessageLength.ToString(CultureInfo.InvariantCulture) +
                ")return;window.chrome.webview.postMessage(JSON.stringify({type:'externalWeb',payload:payload}));}," +
            "onmessage:null};})(" + originLiteral + ");";
    }

    public static string BuildDeliveryScript(JsonObject response)
    {
        // The reply is encoded twice: first to JSON text, then to a JavaScript string literal. As
        // a result, onmessage receives data as a string, like the payloads the page sends.
        var encoded = JsonSerializer.Serialize(response.ToJsonString());
        return "(function(){try{window.nativeExternalWeb?.onmessage?.({data:" + encoded + "});}" +
            "catch(e){console.error('nativeExternalWeb delivery failed',e);}})();";
    }

    private sealed record PendingRequest(
        string RequestId,
        string CallbackUrl,
        DateTimeOffset Deadline);
}
