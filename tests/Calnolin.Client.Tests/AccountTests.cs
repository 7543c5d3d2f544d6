/*
 * Drives AccountViewModel through BillingApiClient against a scripted local HTTP server. It checks
 * how subscription, plan and order answers become display text, and how a purchase goes from
 * creating an order to calling its pay endpoint. Each test builds the server, then the client with
 * a fixed token, then the view model, and awaits RefreshAsync before reading or buying plans.
 */
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using Xunit;

namespace Calnolin.Client.Tests;

/// <summary>The account page through BillingApiClient.</summary>
public class AccountTests
{
    /// <summary>
    /// Requests are matched on exact path and query, and anything else gets 404. Only the pay
    /// route's status and body vary per test, so a purchase can end with either a pay URL or a
    /// server error.
    /// </summary>
    private static TestHttpServer Server(int payStatus, string payBody) => new(r => r.PathAndQuery switch
    {
        "/api/v1/billing/subscription" => new(200, """{"subscription":{"plan_name":"专业版","status":"active","expires_at":"2099-01-01T00:00:00Z","usage":{"call_seconds":900,"included_call_minutes":30,"call_count":4,"period_start":"2026-01-01T00:00:00Z","period_end":"2026-02-01T00:00:00Z"},"entitlements":{"creative_video_monthly":10}}}"""),
        "/api/v1/billing/plans" => new(200, """{"items":[{"plan_id":1,"version_id":11,"name":"基础版","price_cents":4900,"currency":"CNY"},{"plan_id":2,"version_id":21,"name":"专业版","price_cents":9900,"currency":"CNY"}]}"""),
        "/api/v1/billing/orders" => new(200, """{"id":8,"order_no":"N8","plan_name":"基础版","amount_cents":4900,"currency":"CNY","status":"pending","created_at":"2026-01-01T00:00:00Z"}"""),
        "/api/v1/billing/orders?limit=20" => new(200, """{"items":[{"id":8,"order_no":"N8","plan_name":"基础版","amount_cents":4900,"currency":"CNY","status":"pending","created_at":"2026-01-01T00:00:00Z"}]}"""),
        "/api/v1/billing/orders/8/pay" => new(payStatus, payBody),
        _ => new(404, "{}"),
    });

    [Fact]
    public async Task PlanUsageAndOrdersAreShown()
    {
        using var server = Server(200, "{}");
        using var client = new BillingApiClient(server.ApiBase, () => Task.FromResult<string?>("t1"));
        // The password delegate does nothing and the last delegate always returns true, so only
        // billing calls matter here.
        var account = new AccountViewModel(client, (_, _) => Task.CompletedTask, () => true);

        await account.RefreshAsync();

        // 900 call seconds is 15 of the 30 included minutes, so the test expects 50.
        Assert.Equal(("专业版", "生效中", 50d, "10"), (account.PlanName, account.StatusText, account.UsagePercent, account.CreativeVideoMonthlyText));
        // Only the second plan is current, because its name matches the subscription's plan_name.
        Assert.Equal([false, true], account.Plans.Select(p => p.IsCurrent));
        // 4900 cents is shown as 49, and a pending order can be paid.
        Assert.Equal(("49 元", true), (account.Orders.Single().AmountText, account.Orders.Single().CanPay));
        Assert.Equal("", account.ErrorText);

        // Signing out while a refresh is in flight: its late answers are dropped.
        var refresh = account.RefreshAsync();
        account.Reset();
        await refresh;
        Assert.Equal((false, 0, 0), (account.HasSubscription, account.Plans.Count, account.Orders.Count));
    }

    [Theory]
    [InlineData(200, """{"pay_url":"https://pay.example/8"}""", "还没查到支付结果；如果已经付款，稍后点“刷新”即可。", "")]
    [InlineData(503, """{"code":"ALIPAY_DISABLED","message":"alipay off"}""", "", "服务端尚未开通在线支付，请联系管理员开通套餐。")]
    public async Task PurchaseStaysUnpaidUntilTheServerSaysPaid(int payStatus, string payBody, string notice, string error)
    {
        using var server = Server(payStatus, payBody);
        using var client = new BillingApiClient(server.ApiBase, () => Task.FromResult<string?>("t1"));
        // The extra time span keeps whatever wait the view model does after starting payment down
        // to a millisecond.
        var account = new AccountViewModel(client, (_, _) => Task.CompletedTask, () => true, TimeSpan.FromMilliseconds(1));
        string? opened = null;
        account.OpenPayUrlRequested += (_, url) => opened = url;
        await account.RefreshAsync();

        // Buying the first plan must send its version_id 11, and the created order's id 8 selects
        // the pay route.
        await account.PurchaseCommand.ExecuteAsync(account.Plans[0]);

        Assert.Contains(server.Requests, r => r.PathAndQuery == "/api/v1/billing/orders" && r.Body == """{"plan_version_id":11}""");
        // The order list always says pending, so even a successful pay call ends with the
        // not-yet-paid notice, and IsPurchasing is cleared in both outcomes.
        Assert.Equal((notice, error, false), (account.NoticeText, account.ErrorText, account.IsPurchasing));
        Assert.Equal(payStatus == 200 ? "https://pay.example/8" : null, opened);
    }
}
