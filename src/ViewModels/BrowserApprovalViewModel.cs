/*
 * Holds the state behind one browser-action approval prompt and turns the user's choice, or a
 * timeout, into a single answer. The approve and reject commands both go through Decide, which
 * records only the first answer: it completes the Decision task with "approve" or "reject" and
 * raises Decided. An outer timer calls Tick to refresh CountdownText and to reject once ExpiresAt
 * has passed. Expire rejects without checking the clock.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

public sealed class BrowserApprovalViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// RunContinuationsAsynchronously stops code that awaits Decision from running synchronously
    /// inside TrySetResult, on the thread that made the choice.
    /// </summary>
    private readonly TaskCompletionSource<string> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _countdownText;
    private bool _decided;

    public BrowserApprovalViewModel(BrowserApprovalRequest request)
    {
        Request = request;
        // Set once here so the prompt shows a countdown before the first Tick.
        _countdownText = FormatCountdown();
        ApproveCommand = new RelayCommand(() => Approve());
        RejectCommand = new RelayCommand(() => Reject());
    }

    public BrowserApprovalRequest Request { get; }

    public string Site => string.IsNullOrEmpty(Request.Site) ? "当前页面" : Request.Site;

    public string PageTitle => Request.PageTitle ?? string.Empty;

    public string StepText => Request.Total > 0
        ? $"第 {Request.Step} / {Request.Total} 步"
        : $"第 {Request.Step} 步";

    /// <summary>
    /// Any other action shows its raw name with the high_write tag, so only download and navigate
    /// appear untagged.
    /// </summary>
    public string ActionLabel => Request.Action switch
    {
        "upload" => "上传文件（high_write）",
        "download" => "下载文件",
        "click" => "点击（high_write）",
        "fill" => "填写表单（high_write）",
        "select" => "选择选项（high_write）",
        "press" => "按键（high_write）",
        "navigate" => "页面跳转",
        _ => Request.Action + "（high_write）",
    };

    public string Description => Request.Description;

    public string CountdownText
    {
        get => _countdownText;
        private set
        {
            if (_countdownText == value) return;
            _countdownText = value;
            OnPropertyChanged();
        }
    }

    public bool IsDecided => _decided;

    public ICommand ApproveCommand { get; }

    public ICommand RejectCommand { get; }

    public Task<string> Decision => _decision.Task;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>由外层计时器调用，刷新倒计时；到期则自动拒绝。</summary>
    public void Tick()
    {
        if (_decided) return;
        // Expiry is checked against the current UTC time on every tick. Once it has passed, the
        // text changes and the request is rejected in the same call.
        if (Request.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            CountdownText = "授权已超时，已自动拒绝";
            Decide("reject");
            return;
        }
        CountdownText = FormatCountdown();
    }

    public void Approve() => Decide("approve");

    public void Reject() => Decide("reject");

    /// <summary>外层计时器到期时的强制收口。</summary>
    public void Expire()
    {
        if (_decided) return;
        CountdownText = "授权已超时，已自动拒绝";
        Decide("reject");
    }

    private void Decide(string decision)
    {
        // The first decision wins. Later approve, reject, tick or expire calls return here, so
        // Decision completes once and Decided fires once.
        if (_decided) return;
        _decided = true;
        _decision.TrySetResult(decision);
        Decided?.Invoke(decision);
    }

    private string FormatCountdown()
    {
        var remaining = Request.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "授权已超时";
        // Seconds round up. With 4.2 s left the text shows 5, and with 0.3 s left it shows 1
        // rather than 0.
        return $"将在 {Math.Ceiling(remaining.TotalSeconds):0} 秒后自动拒绝";
    }

    public event Action<string> Decided;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// This command can always execute and never raises CanExecuteChanged, so the buttons stay
    /// enabled after a decision and Decide's guard absorbs any extra clicks.
    /// </summary>
    private sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        public RelayCommand(Action execute) => _execute = execute;
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute();
    }
}
