/*
 * Runs LineStatusViewModel over DeviceApiClient against a TestHttpServer. It checks the request,
 * the summary and per-line texts, that Reset raises change notifications, that a refresh finishing
 * after Reset is dropped, and that an error code becomes a message.
 */
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using Xunit;

namespace Calnolin.Client.Tests;

/// <summary>The dashboard's lines through DeviceApiClient.</summary>
public class LineStatusTests
{
    [Fact]
    public async Task LinesShowOnlineAndCallState()
    {
        // Two devices: esp-1 online in an active call, and esp-2 offline and idle with no caller.
        using var server = new TestHttpServer(_ => new(200, """{"items":[{"device_id":"esp-1","online":true,"call_state":"active","caller_phone":"13800138000"},{"device_id":"esp-2","online":false,"call_state":"idle","caller_phone":null}]}"""));
        using var client = new DeviceApiClient(server.ApiBase, () => Task.FromResult("t1"));
        var lines = new LineStatusViewModel(client, () => true);

        await lines.RefreshAsync();

        Assert.Equal(("GET", "/api/v1/devices", "Bearer t1"), (server.Requests[0].Method, server.Requests[0].PathAndQuery, server.Requests[0].Authorization));
        // Two lines, one online, one in a call. The call status names the caller, and HasOnline
        // holds.
        Assert.Equal(("2 条线路 · 1 在线 · 1 通话中", "通话中 · 13800138000", true), (lines.SummaryText, lines.CallStatus, lines.HasOnline));
        Assert.Equal(["通话中", "离线"], lines.Lines.Select(l => l.StateText));
        var raised = new List<string?>();
        lines.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        lines.Reset();
        // Reset must notify HasOnline, or bindings would keep showing a line as online.
        Assert.Contains(nameof(lines.HasOnline), raised);

        // Signing out while a refresh is in flight: its late list is dropped.
        var refresh = lines.RefreshAsync();
        lines.Reset();
        await refresh;
        Assert.Equal((0, "登录后查看线路状态"), (lines.Lines.Count, lines.SummaryText));
    }

    [Fact]
    public async Task ErrorBodyShowsItsText()
    {
        using var server = new TestHttpServer(_ => new(401, """{"code":"UNAUTHORIZED","message":"token expired"}"""));
        using var client = new DeviceApiClient(server.ApiBase, () => Task.FromResult("t1"));
        var lines = new LineStatusViewModel(client, () => true);

        await lines.RefreshAsync();

        // The code UNAUTHORIZED maps to the client's own message, not the body's "token expired".
        Assert.Equal("登录已过期，请重新登录", lines.ErrorText);
    }
}
