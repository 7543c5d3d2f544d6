/*
 * Runs the creative chat panel as a stage machine over CreativeChatStage. It turns chip clicks,
 * gallery generate-same requests, image picks and confirmations into settings on the shared
 * CreativeViewModel engine and into bubbles in Messages. The free path goes Idle, PickKind,
 * PickGoal (video only), PickStyle, then AwaitImage. A gallery case goes CaseSelected, then
 * AwaitImage. AcceptImage then reaches Confirm, and ConfirmAsync moves to Submitted. Task bubbles
 * are keyed by job id, so updates to the engine's Jobs collection can refresh them or swap them
 * for result cards. File picking, saving, sharing and navigation go out to the shell through
 * events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// 创意页对话面板的逻辑：流程卡片 → 上传 → 确认 → 提交 →
/// 任务气泡 → 结果卡片。<para>
/// 复用 <see cref="CreativeViewModel"/> 的创作引擎（题目/风格/目标/图片/提交），
/// 气泡列表 <see cref="Messages"/> 是纯视图状态，重启会话不影响引擎历史任务。</para>
/// </summary>
public sealed class CreativeChatViewModel : ObservableObject
{
    /// <summary>
    /// The same engine the gallery and the main creative page use. Every choice made here changes
    /// its selected kind, goal, style, reference and image.
    /// </summary>
    private readonly CreativeViewModel _engine;

    /// <summary>对话气泡列表（跨对话面板显隐保留）。</summary>
    public System.Collections.ObjectModel.ObservableCollection<CreativeChatMessage> Messages { get; } = new();

    /// <summary>
    /// Maps a job id to the bubble currently showing that job. That is the task bubble at first,
    /// then the result card that replaces it.
    /// </summary>
    private readonly Dictionary<long, CreativeChatMessage> _taskBubbles = new();

    /// <summary>当前活动的参数确认卡片（仅它可交互）。</summary>
    private CreativeChatMessage? _activeCard;
    /// <summary>
    /// The chip picker bubble awaiting a choice. Chip handlers ignore chips from any other bubble.
    /// </summary>
    private CreativeChatMessage? _activeChipMessage;
    /// <summary>
    /// The greeting bubble, kept so its chips can be hidden once a flow starts.
    /// </summary>
    private CreativeChatMessage? _welcome;

    private CreativeChatStage _stage = CreativeChatStage.Idle;
    /// <summary>对话状态机。</summary>
    public CreativeChatStage Stage { get => _stage; private set => SetProperty(ref _stage, value); }

    private bool _isHistoryTab;
    /// <summary>当前页签是否为历史页。</summary>
    public bool IsHistoryTab { get => _isHistoryTab; set => SetProperty(ref _isHistoryTab, value); }

    /// <summary>配额摘要（转发引擎）。</summary>
    public string QuotaText => _engine.QuotaText;

    public CreativeChatViewModel(CreativeViewModel engine)
    {
        _engine = engine;
        // Gallery requests start a case flow, job collection changes drive task bubbles, and
        // engine property changes refresh quota text on cards.
        engine.Gallery.GenerateRequested += OnGenerateRequested;
        engine.Jobs.CollectionChanged += OnJobsChanged;
        engine.PropertyChanged += OnEnginePropertyChanged;

        StartFreeCommand = new AsyncRelayCommand(() => { StartFree(); return Task.CompletedTask; });
        ChooseKindCommand = new AsyncRelayCommand<CreativeChatChip>(chip => { ChooseKind(chip); return Task.CompletedTask; });
        ChooseGoalCommand = new AsyncRelayCommand<CreativeChatChip>(chip => { ChooseGoal(chip); return Task.CompletedTask; });
        SelectStyleCommand = new AsyncRelayCommand<CreativeChatChip>(chip => { SelectStyle(chip); return Task.CompletedTask; });
        UploadCommand = new AsyncRelayCommand<CreativeChatMessage>(
            msg => { RequestUpload(msg); return Task.CompletedTask; },
            msg => msg is { IsActive: true, ShowUpload: true } && Stage is CreativeChatStage.AwaitImage or CreativeChatStage.Confirm);
        ConfirmCommand = new AsyncRelayCommand<CreativeChatMessage>(ConfirmAsync, CanConfirm);
        RetryCommand = new AsyncRelayCommand<CreativeChatMessage>(
            RetryAsync,
            msg => msg is { CanRetry: true } && !engine.IsSubmitting);
        ChangeCaseCommand = new AsyncRelayCommand<CreativeChatMessage>(msg => { ChangeCase(msg); return Task.CompletedTask; });

        RestartCommand = new AsyncRelayCommand(() => { Restart(); return Task.CompletedTask; });
        OpenCommand = new AsyncRelayCommand(() => { OpenRequested?.Invoke(); return Task.CompletedTask; });
        CloseCommand = new AsyncRelayCommand(() => { CloseRequested?.Invoke(); return Task.CompletedTask; });
        BrowseGalleryCommand = new AsyncRelayCommand(() => { BrowseGalleryRequested?.Invoke(); return Task.CompletedTask; });
        // Play is offered only for viewable video results. Save works for any viewable result.
        PlayResultCommand = new AsyncRelayCommand<CreativeChatMessage>(PlayResultAsync, msg => msg is { CanViewResult: true } && msg.IsVideoResult);
        SaveResultCommand = new AsyncRelayCommand<CreativeChatMessage>(msg => { RequestSave(msg); return Task.CompletedTask; }, msg => msg is { CanViewResult: true });
        ShareResultCommand = new AsyncRelayCommand<CreativeChatMessage>(msg => { RequestShare(msg); return Task.CompletedTask; }, msg => msg is { CanShare: true });

        AddWelcome();
    }

    public AsyncRelayCommand StartFreeCommand { get; }
    public AsyncRelayCommand<CreativeChatChip> ChooseKindCommand { get; }
    public AsyncRelayCommand<CreativeChatChip> ChooseGoalCommand { get; }
    public AsyncRelayCommand<CreativeChatChip> SelectStyleCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> UploadCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> ConfirmCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> RetryCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> ChangeCaseCommand { get; }
    public AsyncRelayCommand RestartCommand { get; }
    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand CloseCommand { get; }
    public AsyncRelayCommand BrowseGalleryCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> PlayResultCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> SaveResultCommand { get; }
    public AsyncRelayCommand<CreativeChatMessage> ShareResultCommand { get; }

    /// <summary>
    /// 面板重新打开时调用：重启会话，清空气泡并重新显示欢迎语。<para>
    /// 引擎历史任务（<see cref="CreativeViewModel.Jobs"/>）不受影响。</para>
    /// </summary>
    public void ResetSession()
    {
        Restart();
    }

    // ─── 题型快捷按钮 ───
    /// <summary>首页「自由创作」：取消选图，回到题型选择（第1轮）。</summary>
    private void StartFree()
    {
        // A free start is ignored while a submission is running. Otherwise it freezes any open
        // card or picker and clears both the product image and the reference.
        if (_engine.IsSubmitting) return;
        DeactivateActive();
        if (_welcome != null) _welcome.ShowChips = false;
        _engine.SetImage(null);
        // Clearing the reference is started without awaiting it.
        _ = _engine.ClearRefCommand.ExecuteAsync(null);
        AddUserText("自由创作");
        AddAssistantText("想生成广告视频还是创意图片？");
        var message = NewChipMessage();
        message.KindChips.Add(new CreativeChatChip("video", "广告视频"));
        message.KindChips.Add(new CreativeChatChip("image", "创意图片"));
        Messages.Add(message);
        _activeChipMessage = message;
        Stage = CreativeChatStage.PickKind;
    }

    /// <summary>选择了"广告视频"/"创意图片"（第1轮）。</summary>
    private void ChooseKind(CreativeChatChip? chip)
    {
        if (Stage != CreativeChatStage.PickKind || chip is null) return;
        // Only a chip belonging to the active picker counts. Clicks on chips in older, frozen
        // bubbles do nothing.
        if (_activeChipMessage is not { } message || !message.KindChips.Contains(chip)) return;
        SelectChip(message.KindChips, chip);
        message.IsActive = false;
        _activeChipMessage = null;
        _engine.IsVideoKind = chip.Key == "video";
        AddUserText(chip.Label);
        if (_engine.IsVideoKind)
        {
            AddAssistantText("视频想怎么开场？");
            var goalMessage = NewChipMessage();
            foreach (var option in _engine.Goals)
            {
                goalMessage.GoalChips.Add(new CreativeChatChip(option.Key, option.Label));
            }

            Messages.Add(goalMessage);
            _activeChipMessage = goalMessage;
            Stage = CreativeChatStage.PickGoal;
        }
        else
        {
            AddStylePicker();
        }
    }

    /// <summary>选择了视频开场目标（第2轮）。</summary>
    private void ChooseGoal(CreativeChatChip? chip)
    {
        if (Stage != CreativeChatStage.PickGoal || chip is null) return;
        if (_activeChipMessage is not { } message || !message.GoalChips.Contains(chip)) return;
        SelectChip(message.GoalChips, chip);
        message.IsActive = false;
        _activeChipMessage = null;
        // If no goal matches the chip's key, the engine keeps its current goal.
        if (_engine.Goals.FirstOrDefault(option => option.Key == chip.Key) is { } goal)
        {
            _engine.SelectedGoal = goal;
        }

        AddUserText(chip.Label);
        AddStylePicker();
    }

    /// <summary>弹出风格选择气泡（第3轮）。</summary>
    private void AddStylePicker()
    {
        AddAssistantText("选一个视觉风格，之后还能在确认卡里改。");
        var message = NewChipMessage();
        foreach (var option in _engine.Styles)
        {
            // The engine's current style is preselected, so the picker reflects earlier choices.
            message.StyleChips.Add(new CreativeChatChip(option.Key, option.Label, option.Key == _engine.SelectedStyle.Key));
        }

        Messages.Add(message);
        _activeChipMessage = message;
        Stage = CreativeChatStage.PickStyle;
    }

    /// <summary>选择了视觉风格（第3轮，气泡点击或确认卡切换）。</summary>
    private void SelectStyle(CreativeChatChip? chip)
    {
        // Chips whose key matches no engine style are ignored.
        if (chip is null || _engine.Styles.FirstOrDefault(option => option.Key == chip.Key) is not { } style)
        {
            return;
        }

        // During PickStyle, a chip from the picker bubble advances the flow to the confirm card.
        // Otherwise, a chip on the active confirm card only changes the engine's style, and the
        // stage stays as it is.
        if (Stage == CreativeChatStage.PickStyle
            && _activeChipMessage is { } picker
            && picker.StyleChips.Contains(chip))
        {
            SelectChip(picker.StyleChips, chip);
            picker.IsActive = false;
            _activeChipMessage = null;
            _engine.SelectedStyle = style;
            AddUserText("风格：" + style.Label);
            AddAssistantText("上传产品图后确认参数，就可以开始生成了。");
            BuildConfirmCard();
            Stage = CreativeChatStage.AwaitImage;
            UploadCommand.RaiseCanExecuteChanged();
        }
        else if (_activeCard is { IsActive: true } card && card.StyleChips.Contains(chip))
        {
            SelectChip(card.StyleChips, chip);
            _engine.SelectedStyle = style;
        }
    }

    /// <summary>重启会话：清空气泡，回到初始。</summary>
    private void Restart()
    {
        // Clearing the job map detaches existing bubbles from job updates. The engine's jobs and
        // their history are left alone.
        Messages.Clear();
        _taskBubbles.Clear();
        _activeCard = null;
        _activeChipMessage = null;
        _welcome = null;
        _engine.SetImage(null);
        _ = _engine.ClearRefCommand.ExecuteAsync(null);
        Stage = CreativeChatStage.Idle;
        AddWelcome();
    }

    private void AddWelcome()
    {
        _welcome = AddAssistantText("你好，我是创意助手。到案例广场选一个案例生成同款，或点击下方按钮自由创作。");
        _welcome.ShowChips = true;
        Stage = CreativeChatStage.Idle;
    }

    /// <summary>关闭当前活动的参数确认卡片交互（切换到下一张/重新上传前调用）。</summary>
    private void DeactivateActive()
    {
        if (_activeCard != null)
        {
            _activeCard.IsActive = false;
        }

        if (_activeChipMessage != null)
        {
            _activeChipMessage.IsActive = false;
        }

        _activeCard = null;
        _activeChipMessage = null;
    }

    private CreativeChatMessage AddAssistantText(string text)
    {
        var message = new CreativeChatMessage("assistant", "text", text);
        Messages.Add(message);
        return message;
    }

    private void AddUserText(string text) => Messages.Add(new CreativeChatMessage("user", "text", text));

    private CreativeChatMessage NewChipMessage()
    {
        return new CreativeChatMessage("assistant", "params");
    }

    private static void SelectChip(IEnumerable<CreativeChatChip> chips, CreativeChatChip selected)
    {
        foreach (var entry in chips)
        {
            // Reference equality selects exactly the clicked chip and clears every other chip in
            // the same set.
            entry.IsSelected = ReferenceEquals(entry, selected);
        }
    }

    // ─── 案例广场 → 对话上传 ───

    /// <summary>案例广场「生成同款」：绑定参考图，开启新一轮流程。</summary>
    private void OnGenerateRequested(CreativeGalleryItem item)
    {
        // Unlike a free start, only the product image is cleared here. The reference is not
        // cleared.
        if (_engine.IsSubmitting) return;
        DeactivateActive();
        if (_welcome != null) _welcome.ShowChips = false;
        // CaseSelected is set and then replaced by AwaitImage within this call, once the card
        // exists.
        Stage = CreativeChatStage.CaseSelected;
        _engine.SetImage(null);
        Messages.Add(new CreativeChatMessage("user", "case") { Case = item });
        AddAssistantText("已选择「" + item.Title + "」。确认参数后上传产品图，即可生成同款风格的新作品。");
        BuildConfirmCard();
        Stage = CreativeChatStage.AwaitImage;
        UploadCommand.RaiseCanExecuteChanged();
    }

    private void BuildConfirmCard()
    {
        // IsRef, GoalLocked and GoalText are fixed when the card is built. QuotaHint and
        // BlockedText are refreshed by OnEnginePropertyChanged while the card stays active.
        var card = new CreativeChatMessage("assistant", "params")
        {
            ShowUpload = true,
            IsRef = _engine.HasRef,
            GoalLocked = _engine.IsRefGoalLocked,
            GoalText = _engine.IsRefGoalLocked ? "视频目标：创意场景（同款锁定）" : string.Empty,
            QuotaHint = CardQuotaText(),
            BlockedText = CardBlockedText(),
        };
        foreach (var option in _engine.Styles)
        {
            card.StyleChips.Add(new CreativeChatChip(option.Key, option.Label, option.Key == _engine.SelectedStyle.Key));
        }

        _activeCard = card;
        Messages.Add(card);
    }

    /// <summary>
    /// Shell 拿到文件选择结果后回调。仅对当前活动的确认卡片生效，把图片装进
    /// 发送区并追加一个用户图片气泡。
    /// </summary>
    public void AcceptImage(string? path)
    {
        // A null path (picker cancelled), a missing or frozen card, or a stage outside AwaitImage
        // and Confirm is ignored.
        if (path is null || _activeCard is null || !_activeCard.IsActive) return;
        if (Stage is not (CreativeChatStage.AwaitImage or CreativeChatStage.Confirm)) return;

        _engine.SetImage(path);
        // SetImage can reject the file and keep the previous one. The engine's status text is
        // shown and Stage stays unchanged so the user can pick again.
        if (_engine.ImagePath != path)
        {
            AddAssistantText(_engine.StatusText);
            return;
        }

        _activeCard.ImagePath = path;
        _activeCard.ImagePreview = _engine.PreviewImage;
        Messages.Add(new CreativeChatMessage("user", "image")
        {
            ImagePath = path,
            ImagePreview = _engine.PreviewImage,
        });
        // Picking again in Confirm replaces the card's image and adds another image bubble.
        Stage = CreativeChatStage.Confirm;
        ConfirmCommand.RaiseCanExecuteChanged();
        UploadCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Confirm requires the active card in Confirm, an image held by the engine, quota left for the
    /// current kind or reference, and no submission running.
    /// </summary>
    private bool CanConfirm(CreativeChatMessage? msg)
        => msg is { IsActive: true, ShowUpload: true }
           && ReferenceEquals(msg, _activeCard)
           && Stage == CreativeChatStage.Confirm
           && _engine.HasImage
           && !IsQuotaBlocked
           && !_engine.IsSubmitting;

    private async Task ConfirmAsync(CreativeChatMessage? msg)
    {
        if (!CanConfirm(msg) || msg is null) return;
        // The card's text inputs are copied to the engine because the engine's SubmitCommand reads
        // them from there.
        _engine.ProductName = msg.ProductName;
        _engine.Slogan = msg.Slogan;
        var snapshot = BuildSnapshot(msg);
        var template = _engine.SelectedRef?.Model;
        // The card is frozen and _activeCard cleared before awaiting the submit, so a second click
        // fails CanConfirm.
        msg.IsActive = false;
        _activeCard = null;
        Stage = CreativeChatStage.Submitted;
        ConfirmCommand.RaiseCanExecuteChanged();
        UploadCommand.RaiseCanExecuteChanged();
        await SubmitCoreAsync(snapshot, template);
    }

    /// <summary>
    /// Blank product name and slogan become null, and other values are trimmed, e.g. "  Tea  "
    /// becomes "Tea". A missing image path becomes an empty string.
    /// </summary>
    private CreativeSubmit BuildSnapshot(CreativeChatMessage msg)
        => new(
            msg.ImagePath ?? string.Empty,
            _engine.IsVideoKind ? "video" : "image",
            _engine.EffectiveGoalKey,
            _engine.SelectedStyle.Key,
            string.IsNullOrWhiteSpace(msg.ProductName) ? null : msg.ProductName.Trim(),
            string.IsNullOrWhiteSpace(msg.Slogan) ? null : msg.Slogan.Trim(),
            _engine.SelectedRef?.Source,
            _engine.SelectedRef?.Id);

    /// <summary>
    /// 通过引擎提交任务，并对比提交前后的任务 Id。未产生新任务时，把引擎
    /// 反馈的提示（或默认失败文案）作为可重试的系统消息追加到对话。
    /// </summary>
    private async Task SubmitCoreAsync(CreativeSubmit snapshot, GalleryItem? template)
    {
        // The new job is found as the first job whose id was not present before the submit. If
        // SubmitCommand cannot execute, no job appears and a retryable message is added instead.
        var beforeIds = _engine.Jobs.Select(job => job.Id).ToHashSet();
        if (_engine.SubmitCommand.CanExecute(null))
        {
            await _engine.SubmitCommand.ExecuteAsync(null);
        }

        if (_engine.Jobs.FirstOrDefault(job => !beforeIds.Contains(job.Id)) is { } job)
        {
            AddTaskBubble(job, snapshot, template);
        }
        else
        {
            // The engine's status text is used only when it reports an error and is non-empty.
            // Otherwise a generic failure text is shown.
            var reason = _engine.IsStatusError && _engine.StatusText.Length > 0
                ? _engine.StatusText
                : "提交失败，请稍后重试";
            var message = AddAssistantText(reason);
            message.StatusText = reason;
            message.CanRetry = true;
            message.RetrySubmit = snapshot;
            message.RetryTemplate = template;
            RetryCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// 从上次提交快照恢复引擎参数（参考案例、类型、目标、风格、文案、图片），
    /// 刷新提交键后重新提交。
    /// </summary>
    private async Task RetryAsync(CreativeChatMessage? msg)
    {
        if (msg is not { CanRetry: true } || msg.RetrySubmit is not { } snapshot || _engine.IsSubmitting)
        {
            return;
        }

        // Cleared first, so the same message cannot start a second retry. A failed retry adds a
        // new retryable message instead.
        msg.CanRetry = false;
        // The retry takes over the engine's parameters, so a confirm card or chip bubble still
        // open would go on with the retry's; it is closed as a new case or free start does.
        DeactivateActive();
        Stage = CreativeChatStage.Submitted;
        ConfirmCommand.RaiseCanExecuteChanged();
        UploadCommand.RaiseCanExecuteChanged();
        // The stored template is applied again, or any reference left over from a later flow is
        // cleared, so the engine matches the snapshot.
        if (msg.RetryTemplate is { } template)
        {
            _engine.ApplyGalleryTemplate(template);
        }
        else if (_engine.HasRef)
        {
            await _engine.ClearRefCommand.ExecuteAsync(null);
        }

        _engine.IsVideoKind = snapshot.Kind == "video";
        // A goal is restored only for video, and only when its key matches a current option. The
        // style is restored when its key matches.
        if (_engine.IsVideoKind && snapshot.Goal is { Length: > 0 } goalKey
            && _engine.Goals.FirstOrDefault(option => option.Key == goalKey) is { } goal)
        {
            _engine.SelectedGoal = goal;
        }
        if (_engine.Styles.FirstOrDefault(option => option.Key == snapshot.Style) is { } style)
        {
            _engine.SelectedStyle = style;
        }

        _engine.ProductName = snapshot.ProductName ?? string.Empty;
        _engine.Slogan = snapshot.Slogan ?? string.Empty;
        _engine.SetImage(snapshot.ImagePath);
        _engine.InvalidateSubmitKey();
        // A successful retry adds a new task bubble. The message that was retried keeps CanRetry
        // false.
        await SubmitCoreAsync(snapshot, msg.RetryTemplate);
    }

    private void ChangeCase(CreativeChatMessage? msg)
    {
        if (msg is null) return;
        DeactivateActive();
        _engine.SetImage(null);
        _ = _engine.ClearRefCommand.ExecuteAsync(null);
        AddAssistantText("好的，返回案例广场重新选择一个案例，点击「生成同款」继续创作。");
        Stage = CreativeChatStage.Idle;
        ConfirmCommand.RaiseCanExecuteChanged();
        UploadCommand.RaiseCanExecuteChanged();
        BrowseGalleryRequested?.Invoke();
    }

    private void RequestUpload(CreativeChatMessage? msg)
    {
        PickImageRequested?.Invoke();
    }

    /// <summary>触发本地文件选择（弹窗放在 Shell Window 内，ViewModel 不依赖 WPF 对话框）。</summary>
    public event Action? PickImageRequested;

    /// <summary>结果卡片「播放」：Shell 用统一播放弹窗播放临时文件 URI（title 为弹窗工具栏标题）。</summary>
    public event Action<Uri, string>? VideoPreviewRequested;

    /// <summary>结果卡片「保存」：Shell 弹另存为后调 <see cref="SaveResultAsync"/>。</summary>
    public event Action<CreativeJobItem>? SaveRequested;

    /// <summary>结果卡片「分享」：Shell 弹确认框后调 <see cref="ToggleShareAsync"/>。</summary>
    public event Action<CreativeChatMessage>? ShareRequested;

    public event Action? OpenRequested;

    public event Action? CloseRequested;

    public event Action? BrowseGalleryRequested;

    private void AddTaskBubble(CreativeJobItem job, CreativeSubmit snapshot, GalleryItem? template)
    {
        var message = new CreativeChatMessage("assistant", "task")
        {
            Job = job,
            QuotaHint = _engine.QuotaText,
            RetrySubmit = snapshot,
            RetryTemplate = template,
        };
        // An existing entry for the same id is overwritten.
        _taskBubbles[job.Id] = message;
        Messages.Add(message);
    }

    private void OnJobsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only items in NewItems are checked, so a bubble is updated when the engine adds or
        // replaces its job in Jobs. Removals are ignored.
        if (e.NewItems is null) return;
        foreach (var item in e.NewItems)
        {
            if (item is CreativeJobItem job && _taskBubbles.TryGetValue(job.Id, out var message))
            {
                UpdateTaskBubble(message, job);
            }
        }
    }

    private void UpdateTaskBubble(CreativeChatMessage msg, CreativeJobItem item)
    {
        // Job is assigned for result bubbles too, so their status and share text refresh.
        // Everything below applies only to task bubbles.
        msg.Job = item;
        if (msg.Kind != "task")
        {
            return;
        }

        if (item.IsFailed)
        {
            // A failed job turns its task bubble into a retry point using the snapshot stored when
            // it was submitted.
            msg.CanRetry = true;
            RetryCommand.RaiseCanExecuteChanged();
            return;
        }

        // On success the task bubble is replaced in place by a result card that carries the same
        // retry data. The map entry moves to the card, so later updates only refresh its Job.
        if (item.Model.Status == "succeeded")
        {
            var result = new CreativeChatMessage("assistant", "result")
            {
                Job = item,
                RetrySubmit = msg.RetrySubmit,
                RetryTemplate = msg.RetryTemplate,
            };
            var index = Messages.IndexOf(msg);
            if (index >= 0)
            {
                Messages[index] = result;
            }
            else
            {
                Messages.Add(result);
            }

            _taskBubbles[item.Id] = result;
            // Only image results load a preview here. Video URIs are resolved when the user
            // presses play.
            if (!item.IsVideo && item.CanViewResult)
            {
                _ = LoadResultUriAsync(result, item.Id);
            }
        }
    }

    private async Task LoadResultUriAsync(CreativeChatMessage msg, long jobId)
    {
        try
        {
            var uri = await _engine.ResolveResultUriAsync(jobId);
            msg.ResultUri = uri;
            if (uri is not null)
            {
                msg.ResultImage = await VideoPosterLoader.LoadAsync(uri, CancellationToken.None, 480);
            }
        }
        catch (Exception ex)
        {
            // A preview failure is shown on the card's status line and does not add a bubble.
            msg.StatusText = "预览加载失败：" + ex.Message;
        }
    }

    private async Task PlayResultAsync(CreativeChatMessage? msg)
    {
        if (msg?.Job is not { } item || !item.IsVideo || !item.CanViewResult)
        {
            return;
        }

        try
        {
            var uri = await _engine.ResolveResultUriAsync(item.Id);
            if (uri is not null)
            {
                VideoPreviewRequested?.Invoke(uri, "创意视频 · " + item.StyleText);
            }
        }
        catch (Exception ex)
        {
            AddAssistantText("播放失败：" + ex.Message);
        }
    }

    private void RequestSave(CreativeChatMessage? msg)
    {
        if (msg?.Job is { CanViewResult: true } item)
        {
            SaveRequested?.Invoke(item);
        }
    }

    /// <summary>Shell 第二步：按用户选定路径保存结果。</summary>
    public Task SaveResultAsync(CreativeJobItem item, string destinationPath)
        => _engine.SaveResultAsync(item, destinationPath);

    private void RequestShare(CreativeChatMessage? msg)
    {
        if (msg is { CanShare: true })
        {
            ShareRequested?.Invoke(msg);
        }
    }

    /// <summary>入广场 / 撤广场；失败仅系统消息提示。</summary>
    public async Task ToggleShareAsync(CreativeChatMessage msg, bool consent)
    {
        if (msg?.Job is not { CanShare: true } item)
        {
            return;
        }

        // Sharing toggles: a shared job is withdrawn, and an unshared one is published with the
        // given consent.
        var publish = !item.IsShared;
        await _engine.ShareAsync(item, publish, consent);
        if (_engine.IsStatusError)
        {
            AddAssistantText(_engine.StatusText);
        }
    }

    private void RefreshPendingTaskQuota()
    {
        // Only task bubbles still pending take the new quota text. Finished tasks keep the hint
        // they had.
        foreach (var message in _taskBubbles.Values)
        {
            if (message.Kind == "task" && message.Job is { IsPending: true })
            {
                message.QuotaHint = _engine.QuotaText;
            }
        }
    }

    private string CardQuotaText()
    {
        // With a reference bound, the reference hint is shown. Otherwise the quota text is shown,
        // and for video it gets " · " plus the maximum duration text appended.
        return _engine.HasRef
            ? _engine.RefHintText
            : _engine.QuotaText + (_engine.IsVideoKind ? " · " + _engine.MaxDurationText : string.Empty);
    }

    /// <summary>当前卡片对应的配额是否已用完（用完则不可确认）。</summary>
    private bool IsQuotaBlocked => _engine.HasRef
        ? _engine.RefQuotaBlocked
        : _engine.IsVideoKind ? _engine.VideoRemaining == 0 : _engine.ImageRemaining == 0;

    private string CardBlockedText()
    {
        if (!IsQuotaBlocked) return string.Empty;
        return _engine.HasRef ? _engine.RefBlockedText
            : _engine.IsVideoKind ? "创意视频配额已用完，请升级套餐或等下月额度刷新"
            : "创意图片配额已用完，请升级套餐或等下月额度刷新";
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only quota-related engine properties are handled here, and any of them refreshes the
        // same set of views.
        if (e.PropertyName is nameof(CreativeViewModel.QuotaText) or nameof(CreativeViewModel.RefHintText)
            or nameof(CreativeViewModel.VideoRemaining) or nameof(CreativeViewModel.ImageRemaining)
            or nameof(CreativeViewModel.RefQuotaBlocked) or nameof(CreativeViewModel.MaxDurationText))
        {
            OnPropertyChanged(nameof(QuotaText));
            // Only the active card is updated. Frozen cards keep the hint and blocked text from
            // their time.
            if (_activeCard is { IsActive: true } card)
            {
                card.QuotaHint = CardQuotaText();
                card.BlockedText = CardBlockedText();
            }

            RefreshPendingTaskQuota();
            // Confirm is re-evaluated because IsQuotaBlocked may have changed.
            ConfirmCommand.RaiseCanExecuteChanged();
        }
    }
}
