/*
 * Backs an account screen. It loads the signed-in user's subscription, plan list and orders
 * through the billing API, turns them into display strings and bindable collections, and runs
 * purchase, payment polling and password change as commands. RefreshAsync fills the state,
 * CheckoutAsync raises a pay URL through an event and then polls order status, and Reset clears
 * everything. A shared _session counter links them: Reset and each checkout increment it, and any
 * awaited result that comes back under an older value is dropped. Most properties are computed
 * from _subscription, so every change is followed by explicit property and CanExecute
 * notifications.
 */
using System.Collections.ObjectModel;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

public sealed class AccountViewModel : ObservableObject
{
    /// <summary>
    /// Delay between order-status polls when the constructor gets no interval. With 40 attempts,
    /// polling gives up after about two minutes.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);
    public const int MinPasswordLength = 8;

    private readonly IBillingApi _api;
    /// <summary>
    /// Called with the current and the new password. Failures surface as exceptions, which
    /// ChangePasswordAsync shows in ErrorText.
    /// </summary>
    private readonly Func<string, string, Task> _changePassword;
    /// <summary>
    /// Evaluated on every read rather than cached, so SignedIn and the command guards follow the
    /// caller's current sign-in state.
    /// </summary>
    private readonly Func<bool> _signedIn;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Generation counter. Async work captures it before awaiting and compares afterwards, so
    /// results from before a Reset or a newer checkout are ignored.
    /// </summary>
    private int _session;
    /// <summary>
    /// Either 0 or 1, swapped atomically so that only one refresh runs at a time.
    /// </summary>
    private int _refreshing;
    private string _errorText = string.Empty;
    private string _noticeText = string.Empty;
    private SubscriptionInfo? _subscription;
    /// <summary>
    /// Holds the id of the order being paid, or 0 when no checkout is running. IsPurchasing tests
    /// it, and it blocks both purchase commands.
    /// </summary>
    private long _purchasingVersionId;
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;
    private bool _savingPassword;
    private string _tab = "usage";

    public ObservableCollection<PlanItem> Plans { get; } = [];
    public ObservableCollection<OrderRow> Orders { get; } = [];
    public event EventHandler<string>? OpenPayUrlRequested;

    public AccountViewModel(
        IBillingApi api,
        Func<string, string, Task> changePassword,
        Func<bool> signedIn,
        TimeSpan? pollInterval = null)
    {
        _api = api;
        _changePassword = changePassword;
        _signedIn = signedIn;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        // The CanExecute guards only take effect when RaiseCanExecuteChanged runs, which is why
        // state changes call RaiseCommands.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _signedIn());
        PurchaseCommand = new AsyncRelayCommand<PlanItem>(PurchaseAsync,
            _ => _signedIn() && !IsPurchasing);
        PayCommand = new AsyncRelayCommand<OrderRow>(PayAsync,
            _ => _signedIn() && !IsPurchasing);
        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync,
            () => _signedIn() && !_savingPassword);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand<PlanItem> PurchaseCommand { get; }
    public AsyncRelayCommand<OrderRow> PayCommand { get; }
    public AsyncRelayCommand ChangePasswordCommand { get; }

    public bool SignedIn => _signedIn();
    public bool IsRefreshing => _refreshing > 0;
    public bool IsPurchasing => _purchasingVersionId != 0;
    public bool IsSavingPassword => _savingPassword;

    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public string NoticeText
    {
        get => _noticeText;
        private set => SetProperty(ref _noticeText, value);
    }

    public bool HasSubscription => _subscription is not null;
    public string PlanName => _subscription?.PlanName ?? "还没有套餐";

    public string StatusText => _subscription?.Status switch
    {
        "active" => "生效中",
        "expiring" => "即将到期",
        "grace" => "宽限期",
        "cancelled" => "已取消",
        "expired" => "已到期",
        { } status => status,
        _ => string.Empty
    };

    public bool IsPlanLive =>
        _subscription?.Status is "active" or "expiring" or "grace";

    public string ExpiryText => _subscription is null
        ? "购买套餐后即可开始使用"
        : $"{_subscription.ExpiresAt.ToLocalTime():yyyy-MM-dd} 到期";

    public string RemainingDaysText
    {
        get
        {
            // When there is no subscription, a dash is shown instead of a day count.
            if (_subscription is null) return "—";
            // Rounds up, so 1.2 days left shows as 2 and 0.3 days as 1. A time 0.3 days in the
            // past gives -0, which fails the > 0 test and counts as expired.
            var days = Math.Ceiling((_subscription.ExpiresAt - DateTimeOffset.UtcNow)
                .TotalDays);
            return days > 0 ? $"剩余 {days:0} 天" : "已到期";
        }
    }

    public string UsedMinutesText => FormatMinutes(
        _subscription?.Usage?.CallSeconds ?? 0);

    public string IncludedMinutesText =>
        _subscription?.Usage?.IncludedCallMinutes is { } included
            ? included.ToString("0")
            : "—";

    public string RemainingMinutesText =>
        _subscription?.Usage?.RemainingCallSeconds is { } remaining
            ? FormatMinutes(remaining)
            : "—";

    public double UsagePercent
    {
        get
        {
            var usage = _subscription?.Usage;
            // Returns 0 when usage is missing or the included minutes are null or not positive,
            // which also avoids dividing by zero. For example, 1800 seconds used against 60
            // included minutes gives 1800*100/3600 = 50.
            if (usage?.IncludedCallMinutes is not > 0) return 0;
            return Math.Clamp(usage.CallSeconds * 100.0 /
                (usage.IncludedCallMinutes.Value * 60.0), 0, 100);
        }
    }

    public string UsagePercentText => $"本期已用 {UsagePercent:0}%";

    public string CallCountText => _subscription is null
        ? "—"
        : (_subscription.Usage?.CallCount ?? 0).ToString("0");

    public string PeriodText => _subscription?.Usage is not { } usage
        ? "—"
        : $"{usage.PeriodStart.ToLocalTime():MM.dd} – {usage.PeriodEnd.ToLocalTime():MM.dd}";

    /// <summary>
    /// The monthly creative limits come from the entitlements map by key. A null value means no
    /// limit value is known and shows as a dash.
    /// </summary>
    public long? CreativeVideoMonthly =>
        BillingFormat.Long(_subscription?.Entitlements, "creative_video_monthly");
    public long? CreativeImageMonthly =>
        BillingFormat.Long(_subscription?.Entitlements, "creative_image_monthly");

    public string CreativeVideoMonthlyText => CreativeVideoMonthly?.ToString("0") ?? "—";
    public string CreativeImageMonthlyText => CreativeImageMonthly?.ToString("0") ?? "—";

    public string CreativeVideoUsedText =>
        (_subscription?.Usage?.CreativeVideoUsed ?? 0).ToString("0");
    public string CreativeImageUsedText =>
        (_subscription?.Usage?.CreativeImageUsed ?? 0).ToString("0");

    /// <summary>
    /// Combines the monthly limit, the used count and the server's remaining count, any of which
    /// may be null. A null result shows a dash.
    /// </summary>
    public string CreativeVideoRemainingText =>
        CreativeQuota.Remaining(
            CreativeVideoMonthly,
            _subscription?.Usage?.CreativeVideoUsed,
            _subscription?.Usage?.CreativeVideoRemaining)?.ToString("0") ?? "—";
    public string CreativeImageRemainingText =>
        CreativeQuota.Remaining(
            CreativeImageMonthly,
            _subscription?.Usage?.CreativeImageUsed,
            _subscription?.Usage?.CreativeImageRemaining)?.ToString("0") ?? "—";

    public bool HasOrders => Orders.Count > 0;

    public string AccountTab
    {
        get => _tab;
        set
        {
            // SetProperty returns false when the value did not change, so the four tab flags are
            // only re-announced on a real switch.
            if (!SetProperty(ref _tab, value)) return;
            OnPropertyChanged(nameof(IsUsageTab));
            OnPropertyChanged(nameof(IsBuyTab));
            OnPropertyChanged(nameof(IsOrdersTab));
            OnPropertyChanged(nameof(IsSecurityTab));
        }
    }

    public bool IsUsageTab => _tab == "usage";
    public bool IsBuyTab => _tab == "buy";
    public bool IsOrdersTab => _tab == "orders";
    public bool IsSecurityTab => _tab == "security";

    public string CurrentPassword
    {
        get => _currentPassword;
        set => SetProperty(ref _currentPassword, value);
    }

    public string NewPassword
    {
        get => _newPassword;
        set => SetProperty(ref _newPassword, value);
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set => SetProperty(ref _confirmPassword, value);
    }

    public Task ActivateAsync() => RefreshAsync();

    public async Task RefreshAsync()
    {
        // Signed-out refreshes do nothing. A second call while one is in flight returns at once
        // instead of waiting.
        if (!_signedIn()) return;
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        // Reset (sign out) or a checkout takes a new session; answers that arrive after it are
        // dropped, so they can't bring the previous account back.
        var session = Volatile.Read(ref _session);
        OnPropertyChanged(nameof(IsRefreshing));
        OnPropertyChanged(nameof(SignedIn));
        RaiseCommands();
        try
        {
            // The three requests run one after another. If any of them throws, the catch block
            // keeps the old lists and subscription in place.
            var subscription = await _api.GetSubscriptionAsync();
            var plans = await _api.ListPlansAsync();
            var orders = await _api.ListOrdersAsync();
            // Returning here still goes through finally, so the refreshing flag is released even
            // when the results are thrown away.
            if (session != Volatile.Read(ref _session)) return;
            _subscription = subscription;
            // The current plan is matched by name, and the first match wins. With no subscription
            // or no matching name the id stays 0, and the PlanItem flag marks the plan whose id
            // equals it.
            var currentPlanId = subscription is null
                ? 0
                : plans.FirstOrDefault(plan => plan.Name == subscription.PlanName)?.PlanId ?? 0;
            Plans.Clear();
            foreach (var plan in plans.Select(plan =>
                new PlanItem(plan, plan.PlanId == currentPlanId)))
                Plans.Add(plan);
            Orders.Clear();
            foreach (var order in orders.Select(order => new OrderRow(order))) Orders.Add(order);
            RaiseSubscription();
            ErrorText = string.Empty;
        }
        catch (Exception ex)
        {
            // Errors from an outdated session are not shown, so they can't appear after a sign-out
            // or a new checkout.
            if (session == Volatile.Read(ref _session)) ErrorText = ex.Message;
        }
        finally
        {
            Interlocked.Exchange(ref _refreshing, 0);
            OnPropertyChanged(nameof(IsRefreshing));
            OnPropertyChanged(nameof(SignedIn));
            RaiseCommands();
        }
    }

    public void Reset()
    {
        // Incrementing the session makes in-flight refreshes and payment polling discard their
        // results and leave the purchase flag alone.
        Interlocked.Increment(ref _session);
        _subscription = null;
        Plans.Clear();
        Orders.Clear();
        // Cleared here directly because CheckoutAsync's finally skips the reset once the session
        // has moved on.
        _purchasingVersionId = 0;
        ErrorText = string.Empty;
        NoticeText = string.Empty;
        ClearPasswordFields();
        RaiseSubscription();
        OnPropertyChanged(nameof(SignedIn));
        OnPropertyChanged(nameof(IsPurchasing));
        OnPropertyChanged(nameof(HasOrders));
        RaiseCommands();
    }

    private async Task PurchaseAsync(PlanItem? plan)
    {
        if (plan is null) return;
        NoticeText = "正在创建订单…";
        ErrorText = string.Empty;
        try
        {
            // Other exceptions from creating the order or from CheckoutAsync end up here. The
            // progress notice is replaced by the error.
            var order = await _api.CreateOrderAsync(plan.Model.VersionId);
            await CheckoutAsync(new OrderRow(order));
        }
        catch (Exception ex)
        {
            NoticeText = string.Empty;
            ErrorText = ex.Message;
        }
    }

    private async Task PayAsync(OrderRow? order)
    {
        if (order is null) return;
        NoticeText = string.Empty;
        ErrorText = string.Empty;
        try
        {
            await CheckoutAsync(order);
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
    }

    private async Task CheckoutAsync(OrderRow order)
    {
        // The order id goes into the purchasing field. Because it is non-zero, both purchase
        // commands are disabled until it is cleared.
        _purchasingVersionId = order.Id;
        // Starting a new session drops any running refresh and stops polling for an earlier
        // checkout.
        var session = Interlocked.Increment(ref _session);
        OnPropertyChanged(nameof(IsPurchasing));
        RaiseCommands();
        try
        {
            var payUrl = await _api.PayAsync(order.Id);
            NoticeText = "已打开支付宝收银台，支付完成后套餐会自动更新。";
            // Opening the URL is left to event subscribers. Polling starts right away, whether or
            // not anything handled the event.
            OpenPayUrlRequested?.Invoke(this, payUrl);
            var paid = await WaitForPaymentAsync(session, order.Id);
            // If the user signed out or another checkout started meanwhile, no refresh and no
            // result notice are shown.
            if (session != Volatile.Read(ref _session)) return;
            await RefreshAsync();
            NoticeText = paid
                ? "支付成功，套餐已生效。"
                : "还没查到支付结果；如果已经付款，稍后点“刷新”即可。";
        }
        catch (VoiceApiException ex) when (ex.Code == "ALIPAY_DISABLED")
        {
            NoticeText = string.Empty;
            ErrorText = "服务端尚未开通在线支付，请联系管理员开通套餐。";
        }
        finally
        {
            // Only the checkout that still owns the session clears the flag, so a newer checkout
            // keeps its commands disabled.
            if (session == Volatile.Read(ref _session))
            {
                _purchasingVersionId = 0;
                OnPropertyChanged(nameof(IsPurchasing));
                RaiseCommands();
            }
        }
    }

    private async Task<bool> WaitForPaymentAsync(int session, long orderId)
    {
        // Makes at most 40 polls and stops early when the session changes. Each poll waits first,
        // so the first status check comes one interval after the pay URL is raised.
        for (var attempt = 0; attempt < 40 && session == Volatile.Read(ref _session); attempt++)
        {
            await Task.Delay(_pollInterval);
            if (session != Volatile.Read(ref _session)) return false;
            var orders = await _api.ListOrdersAsync();
            // An order missing from the list gives a null status and polling continues, the same
            // as "pending".
            var status = orders.FirstOrDefault(item => item.Id == orderId)?.Status;
            if (status == "paid") return true;
            // Any other non-empty status, for example a closed or failed one, ends the wait as
            // unpaid at once.
            if (!string.IsNullOrEmpty(status) &&
                status != "pending") return false;
        }
        return false;
    }

    private async Task ChangePasswordAsync()
    {
        ErrorText = string.Empty;
        NoticeText = string.Empty;
        // The checks run in a fixed order: empty fields, then length, then a mismatched
        // confirmation, then reuse of the current password. Only the first failure is reported.
        if (string.IsNullOrEmpty(CurrentPassword) ||
            string.IsNullOrEmpty(NewPassword) ||
            string.IsNullOrEmpty(ConfirmPassword))
        {
            ErrorText = "请填写当前密码、新密码和确认密码";
            return;
        }
        // The length is counted in UTF-16 chars, so a 7-character password is rejected.
        if (NewPassword.Length < MinPasswordLength)
        {
            ErrorText = $"新密码至少 {MinPasswordLength} 个字符";
            return;
        }
        // Ordinal comparison is case-sensitive, so passwords that differ only in letter case count
        // as different.
        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            ErrorText = "两次输入的新密码不一致";
            return;
        }
        if (string.Equals(NewPassword, CurrentPassword, StringComparison.Ordinal))
        {
            ErrorText = "新密码不能与当前密码相同";
            return;
        }

        _savingPassword = true;
        OnPropertyChanged(nameof(IsSavingPassword));
        RaiseCommands();
        try
        {
            await _changePassword(CurrentPassword, NewPassword);
            // The fields are cleared only on success. After a failure the entries stay, so the
            // user can correct them.
            ClearPasswordFields();
            NoticeText = "密码已修改，本机登录状态已更新。";
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            _savingPassword = false;
            OnPropertyChanged(nameof(IsSavingPassword));
            RaiseCommands();
        }
    }

    private void ClearPasswordFields()
    {
        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
    }

    private void RaiseCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        PurchaseCommand.RaiseCanExecuteChanged();
        PayCommand.RaiseCanExecuteChanged();
        ChangePasswordCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raises every subscription-derived property, plus HasOrders, after _subscription or Orders
    /// change.
    /// </summary>
    private void RaiseSubscription()
    {
        OnPropertyChanged(nameof(HasSubscription));
        OnPropertyChanged(nameof(PlanName));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsPlanLive));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(RemainingDaysText));
        OnPropertyChanged("HasQuota");
        OnPropertyChanged(nameof(UsedMinutesText));
        OnPropertyChanged(nameof(IncludedMinutesText));
        OnPropertyChanged(nameof(RemainingMinutesText));
        OnPropertyChanged(nameof(UsagePercent));
        OnPropertyChanged(nameof(UsagePercentText));
        OnPropertyChanged(nameof(CallCountText));
        OnPropertyChanged(nameof(PeriodText));
        OnPropertyChanged("HasCreativeQuota");
        OnPropertyChanged(nameof(CreativeVideoMonthlyText));
        OnPropertyChanged(nameof(CreativeImageMonthlyText));
        OnPropertyChanged(nameof(CreativeVideoUsedText));
        OnPropertyChanged(nameof(CreativeImageUsedText));
        OnPropertyChanged(nameof(CreativeVideoRemainingText));
        OnPropertyChanged(nameof(CreativeImageRemainingText));
        OnPropertyChanged(nameof(HasOrders));
    }

    /// <summary>
    /// Converts seconds to minutes with at most one decimal: 90 gives 1.5, 100 gives 1.7, and 120
    /// gives 2.
    /// </summary>
    private static string FormatMinutes(long seconds) =>
        (seconds / 60.0).ToString("0.#") + " 分钟";
}
