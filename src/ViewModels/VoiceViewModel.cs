/*
 * Drives a voice settings screen: it lists the user's custom voices and the preset catalog through
 * IVoiceApi, keeps track of which voice is in effect, and records or accepts a reference clip for
 * creating a new custom voice. Every API action ends in RefreshAsync, which rebuilds Voices, the
 * catalog and the active-voice fields through Replace, and ApplyPresetFilter then turns the
 * catalog into Presets rows. Property setters raise CanExecuteChanged on the commands whose
 * predicates read them, so buttons follow state without polling. Recorder events and media
 * callbacks are sent back to the synchronization context captured at construction through Post.
 * ActivateAsync starts a polling loop tied to a session number, and Deactivate or Reset ends it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// Owns both voice streams — custom (复刻) voices and the official preset catalog — plus
/// local recording. The two are mutually exclusive; the custom voice is deactivated
/// before a preset is selected.
/// </summary>
public sealed class VoiceViewModel : ObservableObject
{
    /// <summary>
    /// How long PollAsync waits between checks unless the constructor is given another interval.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>Shortest clip accepted as a recording.</summary>
    public static readonly TimeSpan MinRecordDuration = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The row for the platform default voice; its empty id matches the empty SelectedPresetId used
    /// when no preset is chosen.
    /// </summary>
    private static readonly PresetVoice DefaultVoice = new("", "系统默认", "", "平台默认音色", "全部场景");

    private readonly IVoiceApi _api;
    private readonly IRecorder _recorder;
    private readonly Func<string> _newSamplePath;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Allows one RefreshAsync at a time, so a poll and a user action cannot interleave their
    /// Replace calls on the shared collections.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Captured on the thread that builds the view model; null when none exists, and then Post runs
    /// actions inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    /// <summary>
    /// Poll session counter; each ActivateAsync or Deactivate bumps it, and a PollAsync loop exits
    /// once its own number is stale.
    /// </summary>
    private int _session;
    private bool _statusIsError;
    private bool _isCreating;
    private bool _hasPending;
    private bool _isRecording;
    private bool _isPlayingSample;
    private MediaPlayer? _player;

    private bool _isCustomTab;
    /// <summary>
    /// Set only while AcceptRecordingAsync runs, so a nested call made during its own property
    /// notifications is skipped.
    /// </summary>
    private bool _acceptingRecording;
    /// <summary>
    /// Start time of the current take; RunRecordClockAsync compares against it to tell whether its
    /// take is still the current one.
    /// </summary>
    private DateTimeOffset _recordStarted;
    private TimeSpan _recordElapsed;
    private double _recordLevel;
    /// <summary>
    /// Unfiltered preset list from the last refresh; Presets is rebuilt from it whenever a filter
    /// or the selection changes.
    /// </summary>
    private IReadOnlyList<PresetVoice> _catalog = Array.Empty<PresetVoice>();
    private string _selectedPresetId = string.Empty;

    /// <summary>The voice actually serving calls — custom one when active, else a preset.</summary>
    private string _activeVoiceName = "系统默认";
    private string _activeVoiceKind = "默认音色";
    private string _name = string.Empty;
    private string _samplePath = string.Empty;
    private string _sampleSource = string.Empty;
    /// <summary>
    /// A recording file this view model created and must delete; file samples picked by the user
    /// are never stored here.
    /// </summary>
    private string _ownedSamplePath = string.Empty;
    private string _statusText = string.Empty;
    private string _presetSearch = string.Empty;
    private string _presetGender = "全部";

    public VoiceViewModel(IVoiceApi api, TimeSpan? pollInterval = null, IRecorder? recorder = null,
        Func<string>? newSamplePath = null)
    {
        _api = api;
        // Without a recorder, NoRecorder makes CanRecord false, so the record button becomes a
        // file picker.
        _recorder = recorder ?? new NoRecorder();
        _newSamplePath = newSamplePath ?? NewTempSamplePath;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsCreating);
        CreateCommand = new AsyncRelayCommand(CreateAsync, () =>
            !IsCreating && !IsRecording && Name.Trim().Length > 0 && SamplePath.Length > 0);
        // The pattern test rejects a null parameter, which is what AsyncRelayCommand passes for a
        // parameter of the wrong type.
        ToggleCommand = new AsyncRelayCommand<VoiceItem>(ToggleAsync, item => item is { CanToggle: true });
        SelectPresetCommand = new AsyncRelayCommand<PresetItem>(SelectPresetAsync, item => item is { CanSelect: true });
        // Enabled only when something other than the default is in effect: a selected preset or an
        // active custom voice.
        UseDefaultCommand = new AsyncRelayCommand(UseDefaultAsync,
            () => SelectedPresetId.Length > 0 || ActiveVoiceKind == "复刻音色");
        // Stopping stays possible while a take is running even if the device has become
        // unavailable; starting needs an available recorder.
        RecordCommand = new AsyncRelayCommand(ToggleRecordAsync,
            () => !IsCreating && (IsRecording || _recorder.IsAvailable && !IsRecording));
        // Preview is synchronous, so the lambda returns a completed task to fit the async command.
        PlaySampleCommand = new AsyncRelayCommand(() =>
        {
            TogglePreview();
            return Task.CompletedTask;
        }, () => HasSample && !IsRecording && !IsCreating);
        DiscardSampleCommand = new AsyncRelayCommand(() =>
        {
            DiscardSample();
            return Task.CompletedTask;
        }, () => HasSample && !IsRecording && !IsCreating);
        // Recorder events may come from another thread; both handlers go through Post before
        // touching state.
        _recorder.LevelChanged += OnRecorderLevelChanged;
        _recorder.Stopped += OnRecorderStopped;
    }

    public ObservableCollection<VoiceItem> Voices { get; } = new();

    /// <summary>Catalog rows after the search/gender filters, with the default voice first.</summary>
    public ObservableCollection<PresetItem> Presets { get; } = new();

    public string[] GenderFilters { get; } = { "全部", "女声", "男声" };

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand CreateCommand { get; }

    /// <summary>Parameter is the <see cref="VoiceItem"/> whose status to change.</summary>
    public AsyncRelayCommand<VoiceItem> ToggleCommand { get; }

    /// <summary>Parameter is the <see cref="PresetItem"/> to select.</summary>
    public AsyncRelayCommand<PresetItem> SelectPresetCommand { get; }

    public AsyncRelayCommand UseDefaultCommand { get; }

    public AsyncRelayCommand RecordCommand { get; }

    public AsyncRelayCommand PlaySampleCommand { get; }

    public AsyncRelayCommand DiscardSampleCommand { get; }

    /// <summary>False when no recorder is available — the UI then offers file selection only.</summary>
    public bool CanRecord => _recorder.IsAvailable;

    /// <summary>True while the custom-voice tab is shown.</summary>
    public bool IsCustomTab
    {
        get => _isCustomTab;
        set => SetProperty(ref _isCustomTab, value);
    }

    /// <summary>True while the microphone is open.</summary>
    public bool IsRecording
    {
        get => _isRecording;
        private set
        {
            if (SetProperty(ref _isRecording, value))
            {
                // The button text, hint and short-take warning all depend on IsRecording, so each
                // is re-announced when it flips.
                OnPropertyChanged(nameof(RecordButtonText));
                OnPropertyChanged(nameof(RecordHint));
                OnPropertyChanged(nameof(SampleTooShort));
                CreateCommand.RaiseCanExecuteChanged();
                RecordCommand.RaiseCanExecuteChanged();
                PlaySampleCommand.RaiseCanExecuteChanged();
                DiscardSampleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>True while the clip is being previewed.</summary>
    public bool IsPlayingSample
    {
        get => _isPlayingSample;
        private set
        {
            if (SetProperty(ref _isPlayingSample, value))
            {
                OnPropertyChanged(nameof(PlaySampleToolTip));
            }
        }
    }

    public string PlaySampleToolTip => IsPlayingSample ? "停止试听" : "试听参考录音";

    public string RecordButtonText => IsRecording ? "停止录音" : (CanRecord ? "开始录音" : "选取录音文件");

    public string RecordHint =>
        IsRecording ? "请对着麦克风正常说话，最长 30 秒" : "录音 10–30 秒效果最佳";

    /// <summary>
    /// Whole seconds are truncated, so 9.8 s elapsed shows as 9 秒.
    /// </summary>
    public string RecordElapsedText => $"{(int)RecordElapsed.TotalSeconds} 秒";

    /// <summary>Elapsed recording time.</summary>
    public TimeSpan RecordElapsed
    {
        get => _recordElapsed;
        private set
        {
            // While recording, the clock updates this every 200 ms, so these notifications keep
            // the progress bar and labels live.
            if (SetProperty(ref _recordElapsed, value))
            {
                OnPropertyChanged(nameof(RecordProgress));
                OnPropertyChanged(nameof(RecordElapsedText));
                OnPropertyChanged(nameof(SampleTooShort));
                OnPropertyChanged(nameof(SampleShortHintText));
                // SampleDisplay only depends on the elapsed time for recordings; a file sample
                // shows its name instead.
                if (_sampleSource == "recording")
                {
                    OnPropertyChanged(nameof(SampleDisplay));
                }
            }
        }
    }

    /// <summary>0–100 of the 30 s cap.</summary>
    public double RecordProgress => Math.Clamp(RecordElapsed.TotalSeconds / MicrophoneRecorder.MaxDuration.TotalSeconds * 100, 0, 100);

    public double RecordLevel
    {
        get => _recordLevel;
        private set => SetProperty(ref _recordLevel, value);
    }

    /// <summary>
    /// SamplePath is empty for no sample, so emptiness alone decides whether a clip exists.
    /// </summary>
    public bool HasSample => SamplePath.Length > 0;

    /// <summary>True when a finished recording is too short to enroll cleanly.</summary>
    public bool SampleTooShort =>
        _sampleSource == "recording" && !IsRecording && HasSample && RecordElapsed < TimeSpan.FromSeconds(10);

    public string SampleShortHintText => $"只录到 {(int)RecordElapsed.TotalSeconds} 秒，建议 10–30 秒，复刻效果更稳定";

    /// <summary>Where the current sample came from; empty when none is selected.</summary>
    public string SampleSourceText => _sampleSource switch
    {
        "recording" => "本机录音，提交前可先试听",
        "file" => "已选取的音频文件",
        _ => string.Empty,
    };

    /// <summary>What the sample label shows — the file name, or the recording length.</summary>
    public string SampleDisplay => _sampleSource switch
    {
        "recording" => $"已录制 {(int)RecordElapsed.TotalSeconds} 秒",
        "file" => System.IO.Path.GetFileName(_samplePath),
        _ => "尚未选择参考录音",
    };

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
            {
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Typing re-filters the list immediately; there's no button to apply it.</summary>
    public string PresetSearch
    {
        get => _presetSearch;
        set
        {
            // SetProperty returns false for an unchanged value, so re-entering the same text does
            // not rebuild the list.
            if (SetProperty(ref _presetSearch, value))
            {
                ApplyPresetFilter();
            }
        }
    }

    /// <summary>One of "全部" / "女声" / "男声"; drives the segmented filter.</summary>
    public string PresetGender
    {
        get => _presetGender;
        set
        {
            // The three Is-gender flags back the segmented buttons and must change together with
            // the filter value.
            if (SetProperty(ref _presetGender, value))
            {
                OnPropertyChanged(nameof(IsGenderAll));
                OnPropertyChanged(nameof(IsGenderFemale));
                OnPropertyChanged(nameof(IsGenderMale));
                ApplyPresetFilter();
            }
        }
    }

    public bool HasPresets => _catalog.Count > 0;

    public bool IsGenderAll => PresetGender == "全部";

    public bool IsGenderFemale => PresetGender == "女声";

    public bool IsGenderMale => PresetGender == "男声";

    /// <summary>
    /// Distinguishes an empty catalog from filters that exclude every row, including the default
    /// voice row.
    /// </summary>
    public bool HasNoPresetMatch => HasPresets && Presets.Count == 0;

    /// <summary>The preset in effect; empty while a custom voice or the default is active.</summary>
    public string SelectedPresetId
    {
        get => _selectedPresetId;
        private set
        {
            // UseDefaultCommand's predicate reads this id, so its button state is refreshed
            // whenever the selection changes.
            if (SetProperty(ref _selectedPresetId, value))
            {
                UseDefaultCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>What's actually on the line right now.</summary>
    public string ActiveVoiceName
    {
        get => _activeVoiceName;
        private set => SetProperty(ref _activeVoiceName, value);
    }

    /// <summary>"复刻音色" / "官方音色" / "默认音色" — decides how 当前 renders.</summary>
    public string ActiveVoiceKind
    {
        get => _activeVoiceKind;
        private set => SetProperty(ref _activeVoiceKind, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsStatusError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    /// <summary>
    /// Text and error flag are set together so a success message never keeps an earlier error
    /// style.
    /// </summary>
    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        IsStatusError = isError;
    }

    public bool IsCreating
    {
        get => _isCreating;
        private set
        {
            // While an upload runs, refresh, a second create, recording and sample changes are all
            // blocked.
            if (SetProperty(ref _isCreating, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                CreateCommand.RaiseCanExecuteChanged();
                RecordCommand.RaiseCanExecuteChanged();
                PlaySampleCommand.RaiseCanExecuteChanged();
                DiscardSampleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasPending
    {
        get => _hasPending;
        private set => SetProperty(ref _hasPending, value);
    }

    private string SamplePath
    {
        get => _samplePath;
        set
        {
            // A path change alters every sample-derived label and the three commands that require
            // a sample.
            if (SetProperty(ref _samplePath, value))
            {
                OnPropertyChanged(nameof(SampleDisplay));
                OnPropertyChanged(nameof(HasSample));
                OnPropertyChanged(nameof(SampleTooShort));
                OnPropertyChanged(nameof(SampleSourceText));
                CreateCommand.RaiseCanExecuteChanged();
                PlaySampleCommand.RaiseCanExecuteChanged();
                DiscardSampleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Accepts a sample picked from disk.</summary>
    public void SetSample(string? path)
    {
        // The preview is stopped first so the player is not left holding the file about to be
        // deleted or replaced.
        StopPreview();
        // Any earlier recording file is deleted here, since picking a file or clearing replaces
        // it.
        DiscardOwnedSample();
        _sampleSource = string.IsNullOrEmpty(path) ? string.Empty : "file";
        SamplePath = path ?? string.Empty;
        // These are raised again because the SamplePath setter is silent when the path is
        // unchanged, yet the source switch still alters the labels.
        OnPropertyChanged(nameof(SampleDisplay));
        OnPropertyChanged(nameof(SampleSourceText));
        OnPropertyChanged(nameof(SampleTooShort));
    }

    /// <summary>Removes the clip and every mark of it.</summary>
    private void DiscardSample()
    {
        StopPreview();
        SetSample(null);
        SetStatus("已丢弃参考录音", false);
    }

    private void TogglePreview()
    {
        // The same command both starts and stops playback, choosing by the current flag.
        if (IsPlayingSample)
        {
            StopPreview();
            return;
        }
        if (!HasSample)
        {
            return;
        }
        var player = new MediaPlayer();
        // MediaPlayer callbacks are marshalled through Post so StopPreview and the status update
        // run on the captured context.
        player.MediaEnded += (_, _) => Post(StopPreview);
        player.MediaFailed += (_, _) => Post(() =>
        {
            StopPreview();
            SetStatus("无法试听该录音，文件可能已损坏", true);
        });
        // The Uri constructor needs an absolute path here, which both the temp recording path and
        // a picked file path provide.
        player.Open(new Uri(SamplePath));
        player.Play();
        _player = player;
        IsPlayingSample = true;
    }

    /// <summary>
    /// Also used when nothing is playing; then it only clears the flag, which SetProperty ignores
    /// if already false.
    /// </summary>
    private void StopPreview()
    {
        if (_player is not null)
        {
            _player.Stop();
            _player.Close();
            _player = null;
        }
        IsPlayingSample = false;
    }

    /// <summary>Loads the voice lists and polls while any voice is still deploying.</summary>
    public async Task ActivateAsync()
    {
        // The session number is taken before the refresh so a Deactivate during the first load
        // still stops this poll loop.
        var session = Interlocked.Increment(ref _session);
        await RefreshAsync();
        // Polling is started without awaiting, so ActivateAsync completes after the first load.
        _ = PollAsync(session);
    }

    /// <summary>Invalidates the poll session.</summary>
    public void Deactivate()
    {
        Interlocked.Increment(ref _session);
    }

    /// <summary>Clears everything tied to a signed-in account.</summary>
    public void Reset()
    {
        // Polling is ended first so a pending refresh tick cannot reload the previous account's
        // lists after they are cleared.
        Deactivate();
        StopPreview();
        if (IsRecording)
        {
            // Stopping the device is not awaited; DiscardRecordingAsync clears IsRecording before
            // its first await, so the clock loop stops right away.
            _ = DiscardRecordingAsync();
        }
        Voices.Clear();
        Presets.Clear();
        _catalog = Array.Empty<PresetVoice>();
        SelectedPresetId = string.Empty;
        SetActiveVoice("系统默认", "默认音色");
        // HasPresets and HasNoPresetMatch read _catalog and Presets directly, which change here
        // without a setter.
        OnPropertyChanged(nameof(HasPresets));
        OnPropertyChanged(nameof(HasNoPresetMatch));
        Name = string.Empty;
        // These setters rerun ApplyPresetFilter only when a value actually changes.
        PresetSearch = string.Empty;
        PresetGender = "全部";
        SetSample(null);
        SetStatus(string.Empty, false);
    }

    public async Task RefreshAsync()
    {
        // A refresh requested while another runs waits for it rather than being dropped.
        await _refreshGate.WaitAsync();
        try
        {
            // Both lists are fetched before Replace, so a failure in either leaves the shown data
            // unchanged and only the status shows the error.
            var items = await _api.ListAsync();
            var catalog = await _api.PresetsAsync();
            Replace(items, catalog);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async Task DeleteAsync(VoiceItem item)
    {
        try
        {
            // The refresh after the try runs whether or not the delete succeeded, so the list
            // shows the server state either way.
            await _api.DeleteAsync(item.Id);
            SetStatus($"已删除「{item.Name}」", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        await RefreshAsync();
    }

    private async Task CreateAsync()
    {
        IsCreating = true;
        StopPreview();
        // Captured before the upload because SetSample(null) on success clears _sampleSource; only
        // recorded clips are deleted afterwards.
        var owned = _sampleSource == "recording" ? SamplePath : string.Empty;
        try
        {
            // The trimmed name matches the CreateCommand predicate, which requires at least one
            // non-space character.
            var created = await _api.CreateAsync(Name.Trim(), SamplePath);
            Name = string.Empty;
            SetSample(null);
            SetStatus($"已提交「{created.Name}」，审核约需 10 秒，通过后即可启用", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsCreating = false;
        }
        // The clip only had to stay put for the upload; whatever the outcome, drop it.
        if (owned.Length > 0)
        {
            // On success SetSample already removed the file and this finds nothing; on failure
            // this is what deletes the recording and clears the sample.
            TryDeleteFile(owned);
            SetSample(null);
        }
        await RefreshAsync();
    }

    private async Task ToggleAsync(VoiceItem? item)
    {
        if (item is null)
        {
            return;
        }
        try
        {
            // Flips the voice's current state; the status then reports the state the server
            // returned, not the requested one.
            var updated = await _api.SetActiveAsync(item.Id, !item.Model.Active);
            SetStatus(updated.Active
                ? $"已启用「{updated.Name}」，下一通电话开始使用该音色"
                : $"已停用「{updated.Name}」", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        await RefreshAsync();
    }

    /// <summary>Selecting a preset deactivates any active custom voice first.</summary>
    private async Task SelectPresetAsync(PresetItem? item)
    {
        if (item is null)
        {
            return;
        }
        try
        {
            // Deactivating the custom voice first matters because Replace lets an active custom
            // voice win over any preset selection.
            var custom = Voices.FirstOrDefault(voice => voice.Model.Active);
            if (custom is not null)
            {
                // If SetPresetAsync then fails, the custom voice stays off; the refresh below
                // shows that state.
                await _api.SetActiveAsync(custom.Id, false);
            }
            await _api.SetPresetAsync(item.Id);
            SetStatus($"已选用官方音色「{item.Name}」，下一通电话开始使用", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        await RefreshAsync();
    }

    /// <summary>Deactivates the active custom voice and clears the preset selection.</summary>
    private async Task UseDefaultAsync()
    {
        try
        {
            var custom = Voices.FirstOrDefault(voice => voice.Model.Active);
            if (custom is not null)
            {
                await _api.SetActiveAsync(custom.Id, false);
            }
            // The preset call is skipped when nothing is selected, so with only a custom voice
            // active a single API call is made.
            if (SelectedPresetId.Length > 0)
            {
                await _api.SetPresetAsync(string.Empty);
            }
            SetStatus("已恢复系统默认音色", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        await RefreshAsync();
    }

    private async Task ToggleRecordAsync()
    {
        if (IsRecording)
        {
            // A second press of the record button stops the running take.
            await StopRecordingAsync();
            return;
        }
        StopPreview();
        // Each take gets a fresh path, so a new recording never overwrites the clip still shown
        // until the start succeeds.
        var path = _newSamplePath();
        try
        {
            await _recorder.StartAsync(path, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The start failed, so the new path is removed and the previous sample is left as it
            // was.
            TryDeleteFile(path);
            SetStatus(ex.Message, true);
            RecordCommand.RaiseCanExecuteChanged();
            return;
        }
        // The old recording is deleted only after the recorder has started, and the new file
        // becomes the owned one.
        DiscardOwnedSample();
        _ownedSamplePath = path;
        _sampleSource = "recording";
        SamplePath = path;
        // Set before IsRecording so the clock started below reads this take's start time.
        _recordStarted = DateTimeOffset.UtcNow;
        RecordElapsed = TimeSpan.Zero;
        SetStatus(string.Empty, false);
        IsRecording = true;
        _ = RunRecordClockAsync();
    }

    private async Task RunRecordClockAsync()
    {
        // Captured once; if a newer take starts, _recordStarted changes and this loop exits
        // instead of writing its elapsed time.
        var started = _recordStarted;
        while (IsRecording)
        {
            // Ticks every 200 ms. A stopped take keeps the exact length AcceptRecordingAsync wrote,
            // and a newer take has its own clock.
            await Task.Delay(200);
            // Checked after the delay as well, so a take stopped mid-tick keeps the length
            // AcceptRecordingAsync wrote.
            if (!IsRecording || started != _recordStarted) return;
            RecordElapsed = DateTimeOffset.UtcNow - started;
        }
    }

    private async Task StopRecordingAsync()
    {
        // Cleared before the await so the clock and level handler stop during the device shutdown.
        IsRecording = false;
        RecordLevel = 0;
        string path;
        try
        {
            // The recorder returns the written path; an empty path means nothing was captured.
            path = await _recorder.StopAsync();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            return;
        }
        await AcceptRecordingAsync(path);
    }

    private Task AcceptRecordingAsync(string path)
    {
        if (_acceptingRecording)
        {
            return Task.CompletedTask;
        }
        _acceptingRecording = true;
        try
        {
            // Elapsed is measured here, so a 1.5 s take fails the 2-second minimum while a 12 s
            // take is kept without the short-take hint.
            RecordElapsed = DateTimeOffset.UtcNow - _recordStarted;
            IsRecording = false;
            RecordLevel = 0;
            if (path.Length == 0 || RecordElapsed < MinRecordDuration)
            {
                // SetSample(null) also deletes the owned recording file, so rejected takes leave
                // nothing in the temp folder.
                SetSample(null);
                SetStatus(path.Length == 0 ? "没有录到声音，请检查麦克风后重试" : "录音不足 2 秒，请重新录制",
                    true);
                return Task.CompletedTask;
            }
            SetStatus("录音完成，试听确认后填写名称并点击「开始复刻」", false);
        }
        finally
        {
            _acceptingRecording = false;
        }
        return Task.CompletedTask;
    }

    private async Task DiscardRecordingAsync()
    {
        StopPreview();
        try
        {
            // Only a running take is stopped; otherwise just the sample is cleared.
            if (IsRecording)
            {
                IsRecording = false;
                await _recorder.StopAsync();
            }
        }
        catch (Exception)
        {
            // Device teardown must never take the view down.
        }
        SetSample(null);
    }

    private void OnRecorderLevelChanged(object? sender, double level)
    {
        Post(() =>
        {
            if (IsRecording)
            {
                // The recorder level is scaled to a 0–100 bar, so 0.42 becomes 42 and anything
                // above 1.0 becomes 100.
                RecordLevel = Math.Clamp(level * 100, 0, 100);
            }
        });
    }

    private void OnRecorderStopped(object? sender, string path)
    {
        // Covers the hit-the-cap path: the recorder stops itself without a StopAsync call here.
        Post(() => _ = AcceptRecordingAsync(path));
    }

    private void Post(Action action)
    {
        // Runs inline when no context was captured or the caller is already on it, which keeps
        // ordering synchronous in that case.
        if (_uiContext is null || ReferenceEquals(_uiContext, SynchronizationContext.Current))
        {
            action();
            return;
        }
        // Otherwise the action is queued to the captured context and runs later, not before Post
        // returns.
        _uiContext.Post(_ => action(), null);
    }

    private void DiscardOwnedSample()
    {
        // Clears the field after deleting so a second call does nothing.
        if (_ownedSamplePath.Length > 0)
        {
            TryDeleteFile(_ownedSamplePath);
            _ownedSamplePath = string.Empty;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Only I/O and access errors are ignored; a file in use stays on disk.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A GUID in N format gives each take its own file name in the user's temp folder.
    /// </summary>
    private static string NewTempSamplePath() =>
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"calnolin-voice-{Guid.NewGuid():N}.wav");

    private void ApplyPresetFilter()
    {
        // Presets is rebuilt from scratch, so rows always reflect the current selection and active
        // kind.
        Presets.Clear();
        // A selected preset is only marked active when no custom voice overrides it.
        var presetActive = ActiveVoiceKind == "官方音色";
        if (MatchesFilter(DefaultVoice))
        {
            // The default row counts as selected when no preset id is set, and as active only when
            // the default is what serves calls.
            Presets.Add(new PresetItem(DefaultVoice, SelectedPresetId.Length == 0, ActiveVoiceKind == "默认音色"));
        }
        foreach (var preset in _catalog.Where(MatchesFilter))
        {
            var selected = preset.Id == SelectedPresetId;
            // With a custom voice active and preset x selected, row x is selected but not active.
            Presets.Add(new PresetItem(preset, selected, selected && presetActive));
        }
        OnPropertyChanged(nameof(HasNoPresetMatch));
    }

    /// <summary>The default voice follows 性别 too.</summary>
    private bool MatchesFilter(PresetVoice preset)
    {
        // Gender is matched by a single character, so any gender text containing 女 passes the
        // female filter.
        if (PresetGender == "女声" && !preset.Gender.Contains('女'))
        {
            return false;
        }
        if (PresetGender == "男声" && !preset.Gender.Contains('男'))
        {
            return false;
        }
        // The trimmed query is matched case-insensitively against name, traits and scenes joined
        // together; an empty query keeps every row.
        var query = PresetSearch.Trim();
        return query.Length == 0
            || (preset.Name + preset.Traits + preset.Scenes).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void Replace(IReadOnlyList<CustomVoice> voices, VoiceCatalog catalog)
    {
        Voices.Clear();
        foreach (var item in voices.Select(item => new VoiceItem(item)))
        {
            Voices.Add(item);
        }
        // HasPending is what PollAsync checks, so a list with no deploying voice stops the
        // periodic refreshes.
        HasPending = Voices.Any(item => item.IsDeploying);

        // Element comparison against the previous catalog decides whether HasPresets needs to be
        // re-announced.
        var presetsChanged = !_catalog.SequenceEqual(catalog.Items);
        _catalog = catalog.Items;
        // A null selection from the server is stored as empty, meaning the default voice.
        SelectedPresetId = catalog.Selected ?? string.Empty;
        // An active custom voice wins over the preset selection.
        var custom = Voices.FirstOrDefault(item => item.Model.Active);
        var preset = _catalog.FirstOrDefault(item => item.Id == SelectedPresetId);
        // Priority is custom voice, then the selected preset found in the catalog, then the
        // default; a selected id missing from the catalog falls back to the default.
        SetActiveVoice(custom?.Name ?? preset?.Name ?? "系统默认",
            custom is not null ? "复刻音色" : preset is not null ? "官方音色" : "默认音色");
        if (presetsChanged)
        {
            OnPropertyChanged(nameof(HasPresets));
        }
        ApplyPresetFilter();
    }

    private void SetActiveVoice(string name, string kind)
    {
        ActiveVoiceName = name;
        ActiveVoiceKind = kind;
        // UseDefaultCommand depends on ActiveVoiceKind, which has no command refresh in its own
        // setter.
        UseDefaultCommand.RaiseCanExecuteChanged();
    }

    private async Task PollAsync(int session)
    {
        // The session is read with Volatile because Deactivate may bump it from elsewhere.
        while (session == Volatile.Read(ref _session))
        {
            await Task.Delay(_pollInterval);
            // Checked again after the delay so a deactivated screen does not refresh once more.
            if (session != Volatile.Read(ref _session))
            {
                return;
            }
            // Only deploying/reviewing voices need polling.
            if (HasPending)
            {
                await RefreshAsync();
            }
        }
    }

    /// <summary>Recorder used when none is supplied; recording is unavailable.</summary>
    private sealed class NoRecorder : IRecorder
    {
        public bool IsAvailable => false;

        public bool IsRecording => false;

        public event EventHandler<double>? LevelChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<string>? Stopped
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Never reached through RecordCommand, whose predicate needs IsAvailable;
        /// ToggleRecordAsync catches it and shows the message.
        /// </summary>
        public Task StartAsync(string path, CancellationToken ct) => throw new NotSupportedException();

        /// <summary>
        /// Returns an empty path, which AcceptRecordingAsync treats as nothing recorded.
        /// </summary>
        public Task<string> StopAsync() => Task.FromResult(string.Empty);
    }
}
