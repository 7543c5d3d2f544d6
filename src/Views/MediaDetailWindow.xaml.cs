/*
 * Dialog that previews one asset and saves its edited name, tags and description through
 * MediaLibraryViewModel.SaveAssetAsync, closing only when that call returns null. While the save
 * is awaited, the _saving flag shuts out a second save, Escape and Cancel. Every close first
 * passes through ModalTransitionHelper.TryDelayClose, and the base handler runs only when that
 * call returns false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>素材详情弹窗：预览素材，编辑名称、标签与描述后保存。</summary>
public partial class MediaDetailWindow : Window
{
    private readonly MediaLibraryViewModel _vm;
    private readonly LocalMediaAsset _asset;
    /// <summary>
    /// Handed by reference to TryDelayClose; this class never sets it itself.
    /// </summary>
    private bool _forceClose;
    private bool _saving;

    public MediaDetailWindow(MediaLibraryViewModel vm, LocalMediaAsset asset)
    {
        InitializeComponent();
        _vm = vm;
        _asset = asset;
        DataContext = asset;
        NameBox.Text = asset.Name;
        // Tags are joined with the full-width comma; turning the edited text back into tags is
        // left to SaveAssetAsync.
        TagsBox.Text = string.Join("，", asset.Tags);
        DescriptionBox.Text = asset.Description;
        Common.ModalTransitionHelper.PlayEnter(this);
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ignored while a save is in flight so the dialog cannot close under the pending call.
        if (e.Key == Key.Escape && !_saving) Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (Common.ModalTransitionHelper.TryDelayClose(this, e, ref _forceClose)) return;
        base.OnClosing(e);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) { if (!_saving) Close(); }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        // Set before the await, so clicks during the save stop at the guard above.
        _saving = true;
        SaveButton.IsEnabled = false;
        try
        {
            // A non-null result is a message to show, and the dialog stays open for correction.
            var error = await _vm.SaveAssetAsync(_asset, NameBox.Text, TagsBox.Text, DescriptionBox.Text);
            if (error == null)
            {
                Close();
            }
            else
            {
                HintText.Text = error;
            }
        }
        catch (Exception ex)
        {
            // Caught here because an exception leaving an async void handler would not reach any
            // caller.
            HintText.Text = "保存失败：" + ex.Message;
        }
        finally
        {
            _saving = false;
            SaveButton.IsEnabled = true;
        }
    }
}
