using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>
/// 主窗口：持有 MainViewModel，承载 MainView；关闭时先等视图模型释放完再放行。
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    /// <summary>Set once DisposeAsync has been started, so a second Closing does not start it again.</summary>
    private bool _disposing;

    /// <summary>Set once DisposeAsync has finished; the next Closing is let through.</summary>
    private bool _disposed;

    public MainWindow()
    {
        InitializeComponent();
        // StartupUri creates this window after the dispatcher is running, so the view model
        // captures the UI SynchronizationContext and its DispatcherTimers run on this thread.
        _vm = new MainViewModel();
        _vm.Account.OpenPayUrlRequested += OnOpenPayUrlRequested;
        DataContext = _vm;
    }

    public void Logout() => _vm.Logout();

    /// <summary>支付链接在用户的默认浏览器中打开。</summary>
    private static void OnOpenPayUrlRequested(object? sender, string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "打开支付页面");
        }
    }

    /// <summary>
    /// The first Closing is cancelled while the view model is disposed; the window then closes
    /// itself again, and that Closing goes through.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        e.Cancel = true;
        if (_disposing)
        {
            return;
        }
        _disposing = true;
        _vm.Account.OpenPayUrlRequested -= OnOpenPayUrlRequested;
        try
        {
            await _vm.DisposeAsync();
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "退出");
        }
        _disposed = true;
        Close();
    }
}
