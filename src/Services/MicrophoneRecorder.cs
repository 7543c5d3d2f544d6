/*
 * Records the default microphone into a WAV file and reports a live peak level while recording.
 * StartAsync opens the device and the writer under one lock. NAudio then calls OnDataAvailable for
 * each buffer and OnRecordingStopped once capture ends, whether from StopAsync, the 30-second cap
 * or Dispose. All teardown happens in OnRecordingStopped, which completes the task StopAsync
 * returned. It raises Stopped only after a stop triggered by the cap.
 */
using NAudio.Wave;

namespace Calnolin.Client.Services;

/// <summary>
/// 默认麦克风录音（NAudio）：16 kHz 单声道 16 位 WAV，录音中上报音量（0–1），
/// 到 30 秒上限时自行停止并通过 Stopped 交出文件路径。
/// </summary>
public sealed class MicrophoneRecorder : IRecorder, IDisposable
{
    public static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Guards every field below, since both the public members and the NAudio callbacks read and
    /// write them.
    /// </summary>
    private readonly object _sync = new();
    private WaveIn? _waveIn;
    private WaveFileWriter? _writer;
    private TaskCompletionSource<string>? _finished;
    private string _path = string.Empty;
    /// <summary>
    /// Set when the cap triggers a stop, so the stop is requested once and Stopped fires only in
    /// that case.
    /// </summary>
    private bool _capped;

    public event EventHandler<double>? LevelChanged;
    public event EventHandler<string>? Stopped;

    /// <summary>False where no capture device exists or the audio API cannot be reached.</summary>
    public bool IsAvailable
    {
        get
        {
            try { return WaveIn.DeviceCount > 0; }
            catch (Exception) { return false; }
        }
    }

    public bool IsRecording
    {
        get { lock (_sync) return _waveIn is not null; }
    }

    public Task StartAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_waveIn is not null) throw new RecorderException("busy", "正在录音");
            // At 16 kHz, 16-bit mono, each 100 ms buffer holds 1,600 samples, or 3,200 bytes.
            var waveIn = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100 };
            try
            {
                _writer = new WaveFileWriter(path, waveIn.WaveFormat);
                waveIn.DataAvailable += OnDataAvailable;
                waveIn.RecordingStopped += OnRecordingStopped;
                _waveIn = waveIn;
                _path = path;
                _capped = false;
                // Continuations run asynchronously, so code awaiting StopAsync does not run inline
                // inside the recording-stopped callback.
                _finished = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                waveIn.StartRecording();
            }
            catch (Exception ex)
            {
                // Rolls back to the idle state so IsRecording stays false and a later StartAsync
                // can try again.
                _waveIn = null;
                _writer?.Dispose();
                _writer = null;
                waveIn.Dispose();
                throw new RecorderException("device_unavailable", "无法打开麦克风：" + ex.Message);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Returns the WAV path, or "" when nothing was recorded or no recording runs.</summary>
    public Task<string> StopAsync()
    {
        Task<string> finished;
        lock (_sync)
        {
            if (_waveIn is null || _finished is null) return Task.FromResult(string.Empty);
            finished = _finished.Task;
            // Only asks capture to stop. The returned task completes later, when
            // OnRecordingStopped supplies the path.
            _waveIn.StopRecording();
        }
        return finished;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        double peak = 0;
        lock (_sync)
        {
            if (_writer is null) return;
            _writer.Write(e.Buffer, 0, e.BytesRecorded);
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                // Reads each byte pair as a signed 16-bit sample and divides by 32768, so -16384
                // gives 0.5 and -32768 gives 1.0.
                peak = Math.Max(peak, Math.Abs((double)BitConverter.ToInt16(e.Buffer, i)) / 32768);
            }
            if (!_capped && _writer.TotalTime >= MaxDuration)
            {
                _capped = true;
                _waveIn?.StopRecording();
            }
        }
        // Raised outside the lock, so a handler never runs while holding it.
        LevelChanged?.Invoke(this, peak);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        string path;
        bool capped;
        TaskCompletionSource<string>? finished;
        lock (_sync)
        {
            // A writer that received no audio counts as nothing recorded, and the caller then gets
            // an empty path.
            var recorded = _writer is { Length: > 0 };
            _writer?.Dispose();
            _writer = null;
            _waveIn?.Dispose();
            _waveIn = null;
            path = recorded ? _path : string.Empty;
            capped = _capped;
            finished = _finished;
            _finished = null;
        }
        finished?.TrySetResult(path);
        if (capped) Stopped?.Invoke(this, path);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _waveIn?.StopRecording();
        }
    }
}
