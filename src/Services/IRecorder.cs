namespace Calnolin.Client.Services;

/// <summary>
/// 录音器：把声音录到给定的 WAV 文件。
/// </summary>
public interface IRecorder
{
    bool IsAvailable { get; }

    bool IsRecording { get; }

    /// <summary>Input level while recording, from 0 to 1.</summary>
    event EventHandler<double>? LevelChanged;

    /// <summary>Raised with the file path when recording stops by itself.</summary>
    event EventHandler<string>? Stopped;

    Task StartAsync(string path, CancellationToken ct);

    /// <summary>Returns the recorded file path, or "" when nothing was recorded.</summary>
    Task<string> StopAsync();
}
