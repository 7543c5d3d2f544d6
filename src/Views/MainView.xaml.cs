/*
 * Main shell view that switches the sidebar between full and rail form by its own width, forwards
 * navigation, tab and logout clicks, and shows browser approval dialogs raised by MainViewModel.
 * It keeps one subscription to the current view model's ApprovalRequested event and moves it when
 * DataContext changes. Each request is marshalled to the UI thread before a modal window opens,
 * and the request is rejected if that window cannot be shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

public partial class MainView : System.Windows.Controls.UserControl
{
    /// <summary>侧栏的两个档位：完整侧栏与导航轨。</summary>
    public const double FullSidebarWidth = 236;
    public const double RailSidebarWidth = 64;

    /// <summary>
    /// 低于此宽度时侧栏退化为只保留功能图标的导航轨。
    /// </summary>
    public const double RailThresholdWidth = 720;

    /// <summary>
    /// Strict comparison: a width of 719 gives 64, and exactly 720 gives 236.
    /// </summary>
    public static double SidebarWidthFor(double shellWidth) =>
        shellWidth < RailThresholdWidth ? RailSidebarWidth : FullSidebarWidth;

    public MainView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnShellSizeChanged;
    }

    /// <summary>
    /// The one view model whose ApprovalRequested is hooked, kept so it can be unhooked when
    /// DataContext moves on.
    /// </summary>
    private MainViewModel? _subscribedVm;
    private void OnShellSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Applies the same threshold as SidebarWidthFor and swaps visibility so only one of the
        // two sidebars shows at a time.
        var narrow = ActualWidth < RailThresholdWidth;
        SidebarColumn.Width = new GridLength(narrow ? RailSidebarWidth : FullSidebarWidth);
        FullSidebar.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        RailSidebar.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string module })
        {
            Vm?.SelectModule(module);
        }
    }

    private void OnCallsTabClick(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && sender is FrameworkElement { Tag: string tab })
        {
            vm.CallsTab = tab;
        }
    }

    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.Logout();
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooks only when the outgoing context is the view model actually subscribed.
        if (_subscribedVm is not null && ReferenceEquals(_subscribedVm, e.OldValue))
        {
            _subscribedVm.ApprovalRequested -= OnApprovalRequested;
            _subscribedVm = null;
        }

        // The reference check stops a second subscription to the same view model, which would open
        // each approval twice.
        if (e.NewValue is MainViewModel vm && !ReferenceEquals(_subscribedVm, vm))
        {
            _subscribedVm = vm;
            vm.ApprovalRequested += OnApprovalRequested;
        }
    }

    private void OnApprovalRequested(object? sender, BrowserApprovalViewModel approval)
    {
        // 授权请求可能来自后台线程,弹窗必须 marshal 到 UI 线程。
        if (Dispatcher.CheckAccess())
        {
            ShowApproval(approval);
        }
        else
        {
            // Queues the dialog asynchronously, so the raising thread returns before the window
            // appears.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () => ShowApproval(approval));
        }
    }

    private void ShowApproval(BrowserApprovalViewModel approval)
    {
        // A request decided while the call was queued is not shown again.
        if (approval.IsDecided)
        {
            return;
        }

        try
        {
            var owner = Window.GetWindow(this);
            var window = new BrowserApprovalWindow(approval);
            // WPF throws when Owner is a window that has not been shown, so the owner is set only
            // once it is loaded.
            if (owner is not null && owner.IsLoaded)
            {
                window.Owner = owner;
            }

            // UI 异常统一当作拒绝处理,不让请求方空等。
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "显示浏览器授权窗口");
            approval.Reject();
        }
    }
}
