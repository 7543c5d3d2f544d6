using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Calnolin.Client.Common;

/// <summary>
/// 对话框的进出场动画：卡片（x:Name="CardBorder"，缩放为 "CardScale"）淡入放大，关闭时淡出后再真正关闭。
/// 窗口里没有这两个元素时不做动画。
/// </summary>
public static class ModalTransitionHelper
{
    private static readonly Duration EnterDuration = new(TimeSpan.FromMilliseconds(180));
    private static readonly Duration ExitDuration = new(TimeSpan.FromMilliseconds(120));

    public static void PlayEnter(Window window)
    {
        window.Loaded += (_, _) =>
        {
            if (!TryGetCard(window, out var card, out var scale)) return;
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, EnterDuration));
            var grow = new DoubleAnimation(0.96, 1, EnterDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        };
    }

    /// <summary>
    /// On the first close the close is cancelled and the exit animation plays; when it ends the
    /// window is closed again with <paramref name="forceClose"/> set. Returns true when the
    /// caller must skip its own closing logic for this pass.
    /// </summary>
    public static bool TryDelayClose(Window window, CancelEventArgs e, ref bool forceClose)
    {
        if (forceClose || !window.IsLoaded || !TryGetCard(window, out var card, out var scale)) return false;
        forceClose = true;
        e.Cancel = true;
        var fade = new DoubleAnimation(1, 0, ExitDuration);
        fade.Completed += (_, _) => window.Dispatcher.BeginInvoke(window.Close);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.96, ExitDuration));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.96, ExitDuration));
        card.BeginAnimation(UIElement.OpacityProperty, fade);
        return true;
    }

    private static bool TryGetCard(Window window, out UIElement card, out ScaleTransform scale)
    {
        card = (window.FindName("CardBorder") as UIElement)!;
        scale = (window.FindName("CardScale") as ScaleTransform)!;
        return card is not null && scale is not null;
    }
}
