/*
 * Shows a modal approval prompt for a BrowserApprovalViewModel. It plays the entry transition,
 * calls the view model's Tick every 500 ms, and closes itself once the view model's Decision task
 * completes. Escape, the close button and every closing attempt call Reject. OnClosing then passes
 * _forceClose by reference to ModalTransitionHelper.TryDelayClose, which decides whether this
 * close goes ahead now.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>授权弹窗：入场动画；Esc 拒绝；关闭前拒绝并延迟退场。</summary>
public partial class BrowserApprovalWindow : Window
{
    private readonly BrowserApprovalViewModel _vm;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set only after Decision has completed, so the close started by WaitForDecisionAsync reaches
    /// TryDelayClose as a forced close.
    /// </summary>
    private bool _forceClose;

    public BrowserApprovalWindow(BrowserApprovalViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        ModalTransitionHelper.PlayEnter(this);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => vm.Tick();
        _timer.Start();

        // Stops the timer when the window closes, so Tick is no longer called on the view model.
        Closed += (_, _) => _timer.Stop();
        PreviewKeyDown += OnPreviewKeyDown;

        // Started without awaiting. A failed Decision is reported through AsyncGuard.Report inside
        // the method, and the window is then not closed by it.
        WaitForDecisionAsync();
    }

    private async Task WaitForDecisionAsync()
    {
        try
        {
            await _vm.Decision;
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "处理授权决策");
            return;
        }
        // Must be set before Close, because Close runs OnClosing, which reads this flag.
        _forceClose = true;
        // Close must run on the window's thread, so it is sent through the dispatcher when the
        // continuation is elsewhere.
        if (Dispatcher.CheckAccess())
            Close();
        else
            await Dispatcher.InvokeAsync(Close);
    }

    // Esc 拒绝（与「不授权」同义）
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _vm.Reject();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => _vm.Reject();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Reject runs on every close path, including the one that follows a finished decision.
        _vm.Reject();
        if (ModalTransitionHelper.TryDelayClose(this, e, ref _forceClose))
            return;
        base.OnClosing(e);
    }
}
