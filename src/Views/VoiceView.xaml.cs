/*
 * Code-behind for the voice tab that runs the file picker and the delete confirmation, then passes
 * the results to the VoiceViewModel found in DataContext. Both handlers do nothing when
 * DataContext is not a VoiceViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>
/// 音色页签：官方音色、复刻音色与录音。DataContext 为 VoiceViewModel。
/// </summary>
public partial class VoiceView : UserControl
{
    private VoiceViewModel? Vm => DataContext as VoiceViewModel;

    public VoiceView()
    {
        InitializeComponent();
    }

    /// <summary>选取本地音频作为参考录音（无麦克风时这是唯一的来源）。</summary>
    private void OnPickSampleClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选取参考录音",
            Filter = "音频文件|*.wav;*.mp3;*.m4a"
        };
        // The view model is looked up after the dialog closes. A cancelled dialog, which returns
        // false or null, changes nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm is { } vm)
        {
            vm.SetSample(dialog.FileName);
        }
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // The voice to delete comes from the clicked element's Tag. A click from an element with
        // no VoiceItem there is ignored.
        if (Vm is not { } vm || sender is not FrameworkElement { Tag: VoiceItem item })
        {
            return;
        }
        var confirmed = MessageBox.Show(
            Window.GetWindow(this),
            $"删除复刻音色「{item.Name}」？删除后无法恢复。",
            "删除音色",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question) == MessageBoxResult.OK;
        if (!confirmed)
        {
            return;
        }
        // DeleteAsync reports failures in StatusText and refreshes the list either way.
        await vm.DeleteAsync(item);
    }
}
