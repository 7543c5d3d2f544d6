/*
 * Shows one row per bound device and keeps the list current by polling IDeviceApi while the page
 * is visible. LineItem maps a DeviceLine to display text, with offline taking precedence over any
 * call state. An integer session counter ties the pieces together: ActivateAsync, Deactivate and
 * Reset each increment it, the poll loop stops once its session is stale, and RefreshAsync drops a
 * response whose session changed during the call. A separate interlocked flag keeps refreshes from
 * overlapping, and Replace rebuilds the rows and derives the summary, call status and counts from
 * them.
 */
using System.Collections.ObjectModel;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>一条线路一行（展示用）；<see cref="Model"/> 是后端原始对象。</summary>
public sealed record LineItem(DeviceLine Model)
{
    public string DeviceId => Model.DeviceId;

    /// <summary>
    /// Longer ids show their last 8 characters: "ABCDEF0123456789" becomes "23456789".
    /// </summary>
    public string ShortId => Model.DeviceId.Length > 8
        ? Model.DeviceId[^8..]
        : Model.DeviceId;

    public bool IsOnline => Model.Online;

    /// <summary>
    /// Offline overrides any call state, as in <see cref="StateText"/>.
    /// </summary>
    public bool IsBusy => Model.Online && Model.CallState is "ringing" or "active";

    /// <summary>
    /// The first arm ignores CallState, so an offline line reads as offline even mid-call; unknown
    /// or null states fall through to idle.
    /// </summary>
    public string StateText => Model.CallState switch
    {
        _ when !Model.Online => "离线",
        "active" => "通话中",
        "ringing" => "振铃中",
        "wrap_up" => "收尾中",
        "failed" => "异常",
        _ => "空闲"
    };

    /// <summary>
    /// Same precedence as StateText; for ringing and active the caller number is appended only when
    /// it isn't empty.
    /// </summary>
    public string DetailText => Model.CallState switch
    {
        _ when !Model.Online => "设备未连接服务端",
        "active" => string.IsNullOrEmpty(Model.CallerPhone) ? "正在通话" : "正在通话 · " + Model.CallerPhone,
        "ringing" => string.IsNullOrEmpty(Model.CallerPhone) ? "等待接听" : "来电 · " + Model.CallerPhone,
        "wrap_up" => "通话结束，整理记录中",
        "failed" => "上一通电话异常结束",
        _ => "等待来电或外呼"
    };
}

/// <summary>
/// 线路状态页：每个已绑定设备一行（在线/离线 + 当前通话摘要）。
/// 页面显示期间会定时轮询刷新。
/// </summary>
public sealed class LineStatusViewModel : ObservableObject
{
    /// <summary>
    /// Used when the constructor gets no interval.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);

    private readonly IDeviceApi _api;
    /// <summary>
    /// Read on every refresh and by RefreshCommand's CanExecute, so the sign-in state is checked at
    /// the time of use.
    /// </summary>
    private readonly Func<bool> _signedIn;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Incremented to end the current poll loop and invalidate in-flight responses; only ever
    /// compared and incremented.
    /// </summary>
    private int _session;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so a RefreshAsync that finds it at 1 returns at
    /// once.
    /// </summary>
    private int _refreshing;
    private int _onlineCount;
    private string _summaryText = "登录后查看线路状态";
    private string _callStatus = "待机";
    private string _errorText = string.Empty;
    private string _emptyTitle = "登录后查看线路状态";
    private string _emptyHint = "登录后这里会显示已绑定设备的在线与通话情况。";

    public ObservableCollection<LineItem> Lines { get; } = [];

    public LineStatusViewModel(IDeviceApi api, Func<bool> signedIn, TimeSpan? pollInterval = null)
    {
        _api = api;
        _signedIn = signedIn;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _signedIn());
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string CallStatus
    {
        get => _callStatus;
        private set => SetProperty(ref _callStatus, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public int OnlineCount
    {
        get => _onlineCount;
        private set => SetProperty(ref _onlineCount, value);
    }

    public string EmptyTitle
    {
        get => _emptyTitle;
        private set => SetProperty(ref _emptyTitle, value);
    }

    public string EmptyHint
    {
        get => _emptyHint;
        private set => SetProperty(ref _emptyHint, value);
    }

    public bool HasOnline => OnlineCount > 0;

    /// <summary>
    /// Computed from Lines on each read, so RaiseCounts has to notify it after the rows change.
    /// </summary>
    public int BusyCount => Lines.Count(line => line.IsBusy);

    public bool HasLines => Lines.Count > 0;

    public bool IsRefreshing => _refreshing > 0;

    public int TotalCount => Lines.Count;

    /// <summary>页面出现时调用：立刻刷新一次，并起后台轮询。</summary>
    public async Task ActivateAsync()
    {
        // Takes a new session before the first refresh; if Deactivate or another activation runs
        // during that await, this call starts no poll loop.
        var session = Interlocked.Increment(ref _session);
        await RefreshAsync();
        if (session == Volatile.Read(ref _session))
        {
            // Not awaited; the loop runs until the session number changes.
            _ = PollAsync(session);
        }
    }

    /// <summary>页面被覆盖/离开时调用：停止轮询。</summary>
    public void Deactivate()
    {
        Interlocked.Increment(ref _session);
    }

    public void Reset()
    {
        Deactivate();
        Lines.Clear();
        OnlineCount = 0;
        OnPropertyChanged(nameof(HasOnline));
        ErrorText = string.Empty;
        SummaryText = "登录后查看线路状态";
        // Empty-state text goes back to the sign-in prompt; Replace switches it to the no-devices
        // text once a list arrives.
        EmptyTitle = SummaryText;
        EmptyHint = "登录后这里会显示已绑定设备的在线与通话情况。";
        CallStatus = "待机";
        RaiseCounts();
    }

    public async Task RefreshAsync()
    {
        if (!_signedIn())
        {
            return;
        }

        // Skips rather than queues when a refresh is running, so a poll tick that lands during a
        // manual refresh is skipped.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }

        OnPropertyChanged(nameof(IsRefreshing));
        // Reset (sign out) or leaving the page takes a new session; a list that arrives after it
        // is dropped, so it can't bring the previous account's lines back.
        var session = Volatile.Read(ref _session);
        try
        {
            var items = await _api.ListAsync(CancellationToken.None);
            // A stale result is dropped whole, leaving Lines and ErrorText as they were.
            if (session != Volatile.Read(ref _session)) return;
            Replace(items);
            ErrorText = string.Empty;
        }
        catch (Exception ex)
        {
            // Errors are shown only for the current session, so a failed request from before a
            // sign-out stays hidden.
            if (session == Volatile.Read(ref _session)) ErrorText = ex.Message;
        }
        finally
        {
            // Runs even when the result was dropped, so the next refresh isn't blocked.
            Interlocked.Exchange(ref _refreshing, 0);
            OnPropertyChanged(nameof(IsRefreshing));
        }
    }

    private async Task PollAsync(int session)
    {
        while (session == Volatile.Read(ref _session))
        {
            // Waits first because ActivateAsync has just refreshed; with 2 seconds, refreshes come
            // about 2 seconds plus request time apart.
            await Task.Delay(_pollInterval);
            // Checked again after the delay so a Deactivate during the wait ends the loop without
            // one more request.
            if (session != Volatile.Read(ref _session))
            {
                return;
            }

            await RefreshAsync();
        }
    }

    private void Replace(IReadOnlyList<DeviceLine> items)
    {
        Lines.Clear();
        foreach (var item in items.Select(item => new LineItem(item)))
        {
            Lines.Add(item);
        }

        EmptyTitle = "还没有绑定设备";
        EmptyHint = "在 ESP 设备上登录同一账号完成绑定后，线路会显示在这里。";
        OnlineCount = Lines.Count(line => line.IsOnline);
        OnPropertyChanged(nameof(HasOnline));
        // For example, 3 lines with 2 online and 1 busy give "3 条线路 · 2 在线 · 1 通话中"; with none
        // busy and none online the suffix is "全部离线".
        SummaryText = Lines.Count == 0
            ? "还没有绑定设备"
            : $"{Lines.Count} 条线路 · {OnlineCount} 在线"
                + (BusyCount > 0 ? $" · {BusyCount} 通话中" : OnlineCount == 0 ? " · 全部离线" : string.Empty);
        // Prefers an active call over a ringing one for the header; among equal candidates the
        // first in list order wins.
        var primary = Lines.FirstOrDefault(line => line.IsBusy && line.Model.CallState == "active")
            ?? Lines.FirstOrDefault(line => line.IsBusy);
        // With no busy line, "线路离线" appears only when lines exist and all are offline; otherwise
        // the idle text.
        CallStatus = primary is not null
            ? primary.StateText + (string.IsNullOrEmpty(primary.Model.CallerPhone) ? string.Empty : " · " + primary.Model.CallerPhone)
            : Lines.Count > 0 && OnlineCount == 0
                ? "线路离线"
                : "待机";
        RaiseCounts();
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(BusyCount));
        OnPropertyChanged(nameof(TotalCount));
    }
}
