/*
 * Sends single JSON messages through a test router and checks the replies RecordingScriptHost
 * collects and the calls FakeNativeServices records. Covers the badge counter, dropping print and
 * smart-card messages from another origin, the native version reply, and push-notification
 * permission with and without app notifications.
 */
using System.Text.Json.Nodes;

namespace LordeLia.Tests;

public class RouterTests
{
    private readonly RecordingScriptHost _host = new();
    private readonly FakeNativeServices _services = new();

    /// <summary>
    /// A new router is built for each message, but the host and services are shared, so replies and
    /// calls accumulate across calls within one test.
    /// </summary>
    private async Task<List<JsonNode>> SendAsync(string json, bool supportsAppNotifications = true, string source = TestRouter.AppOrigin + "/")
    {
        var router = TestRouter.Create(_host, _services, supportsAppNotifications: supportsAppNotifications);
        await router.HandleMessageAsync(json, source);
        return _host.Messages;
    }

    /// <summary>
    /// Every badge request gets one reply carrying its requestId: 0 clears the badge, a negative or
    /// fractional count is refused without any service call.
    /// </summary>
    [Theory]
    [InlineData("""{"action":"capabilities"}""", "available", "")]
    [InlineData("""{"action":"set","count":7}""", "applied", "badge:7")]
    [InlineData("""{"action":"set","count":0}""", "applied", "badge:clear")]
    [InlineData("""{"action":"set","count":-1}""", "invalid-count", "")]
    [InlineData("""{"action":"set","count":1.5}""", "invalid-count", "")]
    public async Task BadgeCounterAnswersEveryRequest(string args, string status, string call)
    {
        // Adds the type and requestId to each case's arguments.
        var message = JsonNode.Parse(args)!.AsObject();
        message["type"] = "badgeCounter";
        message["requestId"] = "r1";
        var reply = Assert.Single(await SendAsync(message.ToJsonString()));
        Assert.Equal("badgeCounterResult", (string?)reply["type"]);
        Assert.Equal("r1", (string?)reply["requestId"]);
        Assert.Equal(status, (string?)reply["status"]);
        Assert.Equal(call, string.Join(",", _services.Calls));
    }

    [Fact]
    public async Task PrintAndCardMessagesFromAnotherOriginAreDropped()
    {
        // If either handler ran, Calls would hold "tcp" or "card".
        _services.PrintTcp = (_, _, _) => { _services.Calls.Add("tcp"); return Task.CompletedTask; };
        _services.SmartCard = _ => { _services.Calls.Add("card"); throw new InvalidOperationException("No smart card reader"); };
        await SendAsync("""{"type":"print","bytes":[1],"printer":{"connection":"ETHERNET_WIFI","ip":"127.0.0.1"}}""", source: "https://other.example/");
        // The smart-card request from another origin gets no reply at all.
        Assert.Empty(await SendAsync("""{"type":"smartCardBeginSession","requestId":1}""", source: "https://other.example/"));
        Assert.Empty(_services.Calls);
    }

    [Fact]
    public async Task GetNativeVersionAnswersWithTheAppVersion()
    {
        // The reply echoes the request's type and carries the router assembly's version.
        var reply = Assert.Single(await SendAsync("""{"type":"getNativeVesion"}"""));
        Assert.Equal("getNativeVesion", (string?)reply["type"]);
        Assert.Equal(typeof(NativeMessageRouter).Assembly.GetName().Version!.ToString(), (string?)reply["version"]);
    }

    [Fact]
    public async Task PushRequestIsRefusedWithoutAppNotificationsAndOtherPushTypesAreDropped()
    {
        // Without app notifications the permission request fails with pushRegistrationFailed;
        // clearing and an unknown type still get a single message each, and no service is called.
        var replies = await SendAsync("""{"type":"requestPushNotificationsPermission"}""", supportsAppNotifications: false);
        Assert.Equal("pushRegistrationFailed", (string?)Assert.Single(replies)["type"]);
        Assert.Single(await SendAsync("""{"type":"clearPushNotifications"}""", supportsAppNotifications: false));
        Assert.Single(await SendAsync("""{"type":"notAType"}"""));
        Assert.Empty(_services.Calls);
    }

    [Fact]
    public async Task PushPermissionGivesTheChannelAsToken()
    {
        // The WNS channel from the fake services becomes the token, marked as production.
        var reply = Assert.Single(await SendAsync("""{"type":"requestPushNotificationsPermission"}"""));
        Assert.Equal("pushToken", (string?)reply["type"]);
        Assert.Equal("https://wns.invalid/channel", (string?)reply["token"]);
        Assert.Equal("production", (string?)reply["environment"]);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData(null)]
    public async Task PushPermissionIsDeniedForAnEmptyOrFailedChannel(string? channel)
    {
        // A whitespace channel must be denied as an empty channel; a throwing acquisition must be
        // denied with the exception's message.
        _services.AcquireWnsChannel = () => channel is null
            ? throw new InvalidOperationException("No Entra app id")
            : Task.FromResult<string?>(channel);
        var reply = Assert.Single(await SendAsync("""{"type":"requestPushNotificationsPermission"}"""));
        Assert.Equal("pushPermissionDenied", (string?)reply["type"]);
        Assert.Contains(channel is null ? "No Entra app id" : "empty channel", (string?)reply["error"]);
    }
}
