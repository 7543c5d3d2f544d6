/*
 * Shows a short non-modal message in a borderless popup owned by the main window, then closes it
 * after a fixed delay. Show only checks its input and queues the work onto the dispatcher, so any
 * thread may call it. ShowOnUiThread builds, places and times the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Calnolin.Client.Common;

/// <summary>
/// 短暂的非模态提示：在主窗口底部浮出一条文字，几秒后自动消失。
/// 可从任意线程调用；没有运行中的 Application（如测试）时不显示。
/// </summary>
public static class Toast
{
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(2.5);

    public static void Show(string message, bool isError = false)
    {
        var app = Application.Current;
        if (app is null || string.IsNullOrWhiteSpace(message)) return;
        app.Dispatcher.BeginInvoke(() => ShowOnUiThread(app, message, isError));
    }

    private static void ShowOnUiThread(Application app, string message, bool isError)
    {
        var owner = app.MainWindow;
        // Without a loaded main window there is no size or position to place the popup against, so
        // the message is dropped.
        if (owner is null || !owner.IsLoaded) return;
        var popup = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = owner.Topmost,
            SizeToContent = SizeToContent.WidthAndHeight,
            Owner = owner,
            Content = new Border
            {
                Background = new SolidColorBrush(isError ? Color.FromRgb(0xC0, 0x39, 0x2B) : Color.FromRgb(0x33, 0x33, 0x33)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 8, 16, 8),
                Child = new TextBlock { Text = message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
            },
        };
        // The popup is placed after Loaded because ActualWidth is zero until layout has run. For
        // example, an 800-wide owner and a 200-wide popup give Left = owner.Left + 300.
        popup.Loaded += (_, _) =>
        {
            popup.Left = owner.Left + (owner.ActualWidth - popup.ActualWidth) / 2;
            popup.Top = owner.Top + owner.ActualHeight - popup.ActualHeight - 48;
        };
        popup.Show();
        var timer = new DispatcherTimer { Interval = Duration };
        // Stopping the timer first makes this one-shot timer close the popup only once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            popup.Close();
        };
        timer.Start();
    }
}
