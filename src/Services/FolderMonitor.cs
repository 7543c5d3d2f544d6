/*
 * Watches a folder tree for new or written files that pass a filter and hands them to a callback
 * in batches. StartAsync stops any earlier watch, optionally reports up to 500 matching existing
 * files at once, then starts a FileSystemWatcher whose events only enqueue paths. PumpAsync drains
 * the queue every two seconds, drops duplicates and files that no longer exist, and posts each
 * batch to the synchronization context current when the pump started. StopAsync cancels the pump,
 * disposes the watcher and clears the queue, and may be called repeatedly.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Calnolin.Client.Services;

/// <summary>
/// 监听文件夹中的新文件并把命中事件**批量**交给调用方。
/// FileSystemWatcher 的事件跑在线程池上，所以批次改走 <see cref="SynchronizationContext"/>；
/// 一次落多个文件也只回调一次。
/// </summary>
public sealed class FolderMonitor : IAsyncDisposable
{
    /// <summary>
    /// Queued paths wait this long, so a file that is created and then written is usually reported
    /// in a single batch.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);
    private readonly Predicate<string> _filter;
    private readonly Action<IReadOnlyList<string>> _onFiles;
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Filled from watcher threads and drained by the pump, hence a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<string> _pending = new();

    public FolderMonitor(Predicate<string> filter, Action<IReadOnlyList<string>> onFiles)
    {
        _filter = filter;
        _onFiles = onFiles;
    }

    /// <summary>当前生效的监听目录；未启动时为 null。</summary>
    public string? Folder { get; private set; }
    public bool IsActive => _watcher is not null;

    public async Task StartAsync(string path, bool scanExisting = true)
    {
        await StopAsync();
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("目录不存在：" + path);
        Folder = path;

        // 启动时先扫一遍**已存在**的文件（最多 500 个），否则目录里启动前就已落地的文件会被漏掉。
        if (scanExisting)
        {
            // Existing files go to the callback directly on the caller's thread, before the
            // watcher starts.
            var existing = Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(file => _filter(file)).Take(500).ToArray();
            if (existing.Length > 0)
                _onFiles(existing);
        }

        var cancellationTokenSource = new CancellationTokenSource();
        _lifetime = cancellationTokenSource;
        var watcher = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = true,
            // 写入变化也要收：文件常是先建空文件再写入，只收 FileName 会记录一个尚未写完的文件。
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024
        };
        watcher.Created += (_, e) => Enqueue(e.FullPath);
        // Changed fires repeatedly while a file is being written, so the same path is often queued
        // several times; the pump deduplicates.
        watcher.Changed += (_, e) => Enqueue(e.FullPath);
        watcher.Renamed += (_, e) => Enqueue(e.FullPath);
        watcher.Error += (_, e) => System.Diagnostics.Trace.WriteLine("[FolderMonitor] " + e.GetException().Message);
        _watcher = watcher;
        watcher.EnableRaisingEvents = true;
        // The pump is not awaited; it ends when _lifetime is cancelled.
        _ = PumpAsync(cancellationTokenSource.Token);
    }

    private void Enqueue(string path)
    {
        if (_filter(path))
            _pending.Enqueue(path);
    }

    /// <summary>每 <see cref="Debounce"/> 把队列里的文件收成一批交出去；文件名去重，只留下仍然存在的。</summary>
    private async Task PumpAsync(CancellationToken cancellationToken)
    {
        var context = SynchronizationContext.Current;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(Debounce, cancellationToken);
                var batch = new List<string>();
                // Duplicates are compared case-insensitively, so "A.txt" and "a.txt" count as one
                // entry.
                while (_pending.TryDequeue(out var file))
                    if (File.Exists(file) && !batch.Contains(file, StringComparer.OrdinalIgnoreCase))
                        batch.Add(file);
                // Windows with nothing left to report produce no callback.
                if (batch.Count == 0) continue;
                // 有同步上下文时回到启动时的线程再交出批次。
                if (context is null) _onFiles(batch);
                else context.Post(_ => _onFiles(batch), null);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public Task StopAsync()
    {
        // Cancelling ends the pump's Delay with OperationCanceledException, which PumpAsync
        // swallows.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        if (_watcher is not null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }
        _pending.Clear();
        Folder = null;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _pending.Clear();
    }
}
