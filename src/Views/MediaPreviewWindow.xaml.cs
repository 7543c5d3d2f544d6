/*
 * Previews one media item in a window. The public constructor downloads a video to a temporary
 * file and plays it in Player, while ForImage hides the player and its controls and loads an image
 * through VideoPosterLoader. Both loads start without being awaited and share one cancellation
 * source and the _closed flag, so closing the window cancels pending work and any late result is
 * discarded. ShowLoading, HideLoading and ShowLoadError switch between the loading, error and
 * content states. OnClosed stops the player, deletes the temporary file and disposes the
 * cancellation source.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Calnolin.Client.Services;

namespace Calnolin.Client.Views;

/// <summary>
/// 媒体预览窗口（视频 / 图片）。
/// <para>
/// - 视频：流式下载到临时文件，再由 MediaElement 播放，避免大文件占用内存；
///   关闭窗口停止播放并清理临时文件。
/// </para>
/// </summary>
public partial class MediaPreviewWindow : Window
{
    /// <summary>
    /// Its token is passed to the video download and the image load; it is cancelled and disposed
    /// in OnClosed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private string? _tempFile;
    /// <summary>
    /// Set in OnClosed and checked after each await, so results that arrive after close leave the
    /// UI untouched.
    /// </summary>
    private bool _closed;

    public MediaPreviewWindow(string title, Uri source)
    {
        InitializeComponent();
        TitleText.Text = title;
        Title = title;
        // Started without awaiting; LoadVideoAsync catches its own exceptions, so the constructor
        // returns before the download ends.
        _ = LoadVideoAsync(source);
    }

    /// <summary>图片预览工厂：隐藏播放器与播放控制，改为加载图片。</summary>
    public static MediaPreviewWindow ForImage(string title, Uri source)
    {
        // Uses the private constructor, which starts no video download.
        var window = new MediaPreviewWindow(title);
        window.Player.Visibility = Visibility.Collapsed;
        window.PlayButton.Visibility = Visibility.Collapsed;
        window.PauseButton.Visibility = Visibility.Collapsed;
        _ = window.LoadImageAsync(source);
        return window;
    }

    private MediaPreviewWindow(string title)
    {
        InitializeComponent();
        TitleText.Text = title;
        Title = title;
    }

    private async System.Threading.Tasks.Task LoadVideoAsync(Uri source)
    {
        ShowLoading("正在加载视频…");
        try
        {
            // Closing the window cancels this download; the resulting exception is caught below,
            // where _closed suppresses the error message.
            var path = await MediaHttp.DownloadToTempFileAsync(source, ".mp4", _cts.Token);
            _tempFile = path;
            // If the window closed while downloading, OnClosed already ran with _tempFile still
            // null, so the file is deleted here instead.
            if (_closed) // 下载期间窗口已关闭
            {
                MediaHttp.TryDelete(path);
                return;
            }
            HideLoading();
            Player.Source = new Uri(path);
            Player.Play();
        }
        catch (Exception)
        {
            if (!_closed) ShowLoadError("视频加载失败，请检查网络后重试");
        }
    }

    private async System.Threading.Tasks.Task LoadImageAsync(Uri source)
    {
        ShowLoading("正在加载图片…");
        try
        {
            var image = await VideoPosterLoader.LoadAsync(source, _cts.Token);
            if (_closed) return;
            // A null image is treated as a failure and shows the same message as an exception.
            if (image is null)
            {
                ShowLoadError("图片加载失败，请检查网络后重试");
                return;
            }
            HideLoading();
            Picture.Source = image;
            Picture.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            if (!_closed) ShowLoadError("图片加载失败，请检查网络后重试");
        }
    }

    private void ShowLoading(string text)
    {
        LoadingText.Text = text;
        LoadError.Visibility = Visibility.Collapsed;
        Loading.Visibility = Visibility.Visible;
    }

    private void HideLoading()
    {
        Loading.Visibility = Visibility.Collapsed;
    }

    private void ShowLoadError(string text)
    {
        Loading.Visibility = Visibility.Collapsed;
        // The error state also hides the player and disables play and pause, so failed content
        // cannot be played.
        Player.Visibility = Visibility.Collapsed;
        PlayButton.IsEnabled = false;
        PauseButton.IsEnabled = false;
        LoadErrorText.Text = text;
        LoadError.Visibility = Visibility.Visible;
    }

    private void OnPlayClick(object sender, RoutedEventArgs e) => Player.Play();

    private void OnPauseClick(object sender, RoutedEventArgs e) => Player.Pause();

    private void OnPlayerMediaOpened(object sender, RoutedEventArgs e)
    {
        // 显示首帧而非黑屏：进入时跳一小步触发解码出图。
        Player.Position = TimeSpan.FromMilliseconds(100);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // Reports playback or decode failures that occur after the download succeeded.
        ShowLoadError("视频加载失败，请检查网络后重试");
    }

    private void OnImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        Picture.Visibility = Visibility.Collapsed;
        ShowLoadError("图片加载失败，请检查网络后重试");
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _cts.Cancel();
        // Any InvalidOperationException from stopping or closing the player is swallowed, so the
        // cleanup below still runs.
        try
        {
            Player.Stop();
            Player.Close();
        }
        catch (InvalidOperationException)
        {
        }
        Picture.Source = null;
        // Removes the file if the download finished before close; a download that finishes later
        // is deleted in LoadVideoAsync.
        MediaHttp.TryDelete(_tempFile);
        _tempFile = null;
        _cts.Dispose();
        base.OnClosed(e);
    }
}
