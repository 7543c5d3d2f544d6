/*
 * Backs a general AI chat page: a list of bubbles, sending prompts through ChatService with the
 * current account's access token, and keeping past conversations in ChatHistoryStore. Sends,
 * resends and regenerates all go through ExchangeAsync. It snapshots earlier non-failed bubbles as
 * history, adds the user bubble and an empty pending bubble, awaits the reply, then persists in a
 * finally block. Stored sessions load asynchronously from the constructor, and every save first
 * awaits that load. A save then merges the current bubbles into the session list under the current
 * id and writes it back. While a reply is in flight, IsSending disables the commands that would
 * change the bubbles.
 */
using System.Collections.ObjectModel;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>通用对话里的一条气泡（用户或 AI）。</summary>
public sealed class ChatBubble : ObservableObject
{
    /// <summary>
    /// A fresh GUID per bubble, so bubbles rebuilt from a stored session get new ids.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    public string Role => IsUser ? "user" : "assistant";

    /// <summary>
    /// Stored as an offset time and shown in local 24-hour hours and minutes, e.g. "14:05".
    /// </summary>
    public string TimeLabel => CreatedAt.ToLocalTime().ToString("HH:mm");

    public bool IsUser { get; init; }

    public bool Failed { get; init; }

    /// <summary>
    /// Defaults to the moment the bubble is created. OpenSessionAsync overrides it with the stored
    /// time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    private string _content = "";

    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }
}

/// <summary>
/// 通用 AI 对话页的状态：消息列表、发送、回复。
/// 只把当前账号的 AccessToken 当作身份交给网关。
/// </summary>
public sealed class ChatViewModel : ObservableObject
{
    private readonly ChatService _chat;
    private readonly Func<TokenPair> _token;
    private readonly ChatHistoryStore _history;
    /// <summary>
    /// Dispose cancels this token. That ends any in-flight ReplyAsync call, which ExchangeAsync
    /// handles by dropping the pending bubble.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _loading;
    private List<ChatSessionRecord> _sessions = new();
    /// <summary>
    /// Null until the first save that has content, or after a new chat or a delete of the current
    /// session. PersistAsync assigns a new id when it is null.
    /// </summary>
    private string? _currentSessionId;
    private string _errorText;
    private bool _isSending;
    private bool _isHistoryOpen;

    public ObservableCollection<ChatBubble> Bubbles { get; } = new();

    public ObservableCollection<ChatSessionRecord> Sessions { get; } = new();

    public ChatViewModel(ChatService chat, Func<TokenPair> token, ChatHistoryStore history = null)
    {
        _chat = chat;
        _token = token;
        // With no store passed in, a default ChatHistoryStore is created.
        _history = history ?? new ChatHistoryStore();
        SendCommand = new AsyncRelayCommand(SendAsync, () => !IsSending);
        NewSessionCommand = new AsyncRelayCommand(NewSessionAsync, () => !IsSending);
        ResendCommand = new AsyncRelayCommand<ChatBubble>(bubble => RepeatAsync(bubble));
        RegenerateCommand = new AsyncRelayCommand<ChatBubble>(bubble => RepeatAsync(bubble));
        ToggleHistoryCommand = new AsyncRelayCommand(() =>
        {
            IsHistoryOpen = !IsHistoryOpen;
            return Task.CompletedTask;
        });
        OpenSessionCommand = new AsyncRelayCommand<ChatSessionRecord>(OpenSessionAsync, _ => !IsSending);
        DeleteSessionCommand = new AsyncRelayCommand<ChatSessionRecord>(DeleteSessionAsync, _ => !IsSending);
        // The session list fills in after construction completes; saves wait for it.
        _loading = LoadSessionsAsync();
    }

    public bool IsHistoryOpen
    {
        get => _isHistoryOpen;
        private set => SetProperty(ref _isHistoryOpen, value);
    }

    /// <summary>把一段 AI 说明记进时间线并保存。</summary>
    public void AppendAssistantNote(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        Bubbles.Add(new ChatBubble { Content = text });
        // The save is started without awaiting it, so the note appears at once and the save waits
        // for the session load on its own.
        _ = PersistAsync();
    }

    public AsyncRelayCommand SendCommand { get; }

    public AsyncRelayCommand NewSessionCommand { get; }

    public AsyncRelayCommand<ChatBubble> ResendCommand { get; }

    public AsyncRelayCommand<ChatBubble> RegenerateCommand { get; }

    public AsyncRelayCommand ToggleHistoryCommand { get; }

    public AsyncRelayCommand<ChatSessionRecord> OpenSessionCommand { get; }

    public AsyncRelayCommand<ChatSessionRecord> DeleteSessionCommand { get; }

    private string _input = "";
    public string Input
    {
        get => _input;
        set => SetProperty(ref _input, value);
    }

    private string _statusText = "AI 就绪";
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            // HasError is derived from ErrorText, so it is raised only when ErrorText actually
            // changes.
            if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public bool IsSending
    {
        get => _isSending;
        private set
        {
            // Refreshing CanExecute disables send, new chat, open and delete while a reply is in
            // flight.
            if (SetProperty(ref _isSending, value))
            {
                SendCommand.RaiseCanExecuteChanged();
                NewSessionCommand.RaiseCanExecuteChanged();
                OpenSessionCommand.RaiseCanExecuteChanged();
                DeleteSessionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private async Task SendAsync()
    {
        var text = Input.Trim();
        // Whitespace-only input is ignored. The IsSending check also covers calls that bypass the
        // command's CanExecute.
        if (text.Length == 0 || IsSending) return;
        await ExchangeAsync(text);
    }

    /// <summary>
    /// Both resend and regenerate cut the list back to the prompting user bubble and send its text
    /// again. Example: with bubbles [U1, A1, U2, A2], regenerating A2 finds U2 as the last user
    /// bubble before it. That sets the index to 2, trims the list to [U1, A1], and ExchangeAsync
    /// re-adds U2 and a new reply. An assistant bubble with no user bubble before it is trimmed
    /// away with everything after it, and nothing is sent.
    /// </summary>
    private async Task RepeatAsync(ChatBubble bubble)
    {
        if (bubble is null || IsSending) return;
        var index = Bubbles.IndexOf(bubble);
        if (index < 0) return;

        var source = bubble.IsUser
            ? bubble
            : Bubbles.Take(index).LastOrDefault(item => item.IsUser);
        var prompt = source?.Content;
        if (source is not null) index = Bubbles.IndexOf(source);

        while (Bubbles.Count > index) Bubbles.RemoveAt(Bubbles.Count - 1);
        if (!string.IsNullOrWhiteSpace(prompt)) await ExchangeAsync(prompt);
    }

    private async Task ExchangeAsync(string text)
    {
        // With no token pair, only the error text is set and no bubble is added.
        var pair = _token();
        if (pair is null)
        {
            ErrorText = "请先登录后再使用 AI 对话";
            return;
        }

        // 先把已经显示过的对话带上（失败的气泡不进历史，最多 20 条），再追加这一句。
        var history = Bubbles
            .Where(item => !item.Failed)
            .Select(item => new ChatTurn(item.Role, item.Content))
            .TakeLast(20)
            .ToArray();
        // The history above is built before these two bubbles are added, so it holds neither the
        // new prompt nor the empty pending reply.
        Bubbles.Add(new ChatBubble { IsUser = true, Content = text });
        var pending = new ChatBubble();
        Bubbles.Add(pending);
        Input = string.Empty;
        ErrorText = null;
        IsSending = true;
        StatusText = "AI 正在思考…";
        try
        {
            var reply = await _chat.ReplyAsync(pair.AccessToken, text, history, _lifetime.Token);
            pending.Content = reply;
            StatusText = "AI 就绪";
        }
        catch (OperationCanceledException)
        {
            // On cancellation the pending bubble is removed without adding a failure bubble.
            Bubbles.Remove(pending);
            StatusText = "AI 就绪";
        }
        catch (Exception ex)
        {
            Bubbles.Remove(pending);
            // The failure bubble is marked Failed, which keeps it out of later history.
            // PersistAsync still saves it with that flag.
            Bubbles.Add(new ChatBubble { Content = "这次没有连接成功：" + ex.Message, Failed = true });
            StatusText = "对话失败";
        }
        finally
        {
            IsSending = false;
            // Runs after success, failure and cancellation alike, and only after IsSending is
            // cleared, so the commands re-enable before the disk write finishes.
            await PersistAsync();
        }
    }

    private Task NewSessionAsync()
    {
        // Nothing is saved or deleted here. The old session stays in the list, and the next save
        // of this page gets a new id.
        Bubbles.Clear();
        _currentSessionId = null;
        Input = string.Empty;
        ErrorText = null;
        StatusText = "AI 就绪";
        return Task.CompletedTask;
    }

    private async Task LoadSessionsAsync()
    {
        _sessions = await _history.LoadAsync();
        RefreshSessions();
    }

    private void RefreshSessions()
    {
        Sessions.Clear();
        foreach (var session in _sessions.OrderByDescending(s => s.UpdatedAt)) Sessions.Add(session);
    }

    /// <summary>
    /// Bubbles with empty content are skipped, such as a pending reply that never arrived. If
    /// nothing remains, no id is assigned and nothing is written.
    /// </summary>
    private async Task PersistAsync()
    {
        // A save before the stored sessions have loaded would write over them.
        await _loading;
        var messages = Bubbles
            .Where(b => b.Content.Length > 0)
            .Select(b => new ChatMessageRecord(b.Role, b.Content, b.CreatedAt, b.Failed))
            .ToList();
        if (messages.Count == 0) return;

        var id = _currentSessionId ??= Guid.NewGuid().ToString("N");
        var firstUser = Bubbles.FirstOrDefault(b => b.IsUser)?.Content ?? "新会话";
        // Titles keep at most the first 40 characters of the first user prompt. A 55-character
        // prompt becomes its first 40 characters. With no user bubble, "新会话" is used.
        var title = firstUser.Length <= 40 ? firstUser : firstUser[..40];
        // An existing session keeps its original creation time. A new one takes the time of its
        // first saved message.
        var created = _sessions.FirstOrDefault(s => s.Id == id)?.CreatedAt ?? messages[0].CreatedAt;
        var session = new ChatSessionRecord(id, title, created, DateTimeOffset.Now, messages);
        // The old record with this id is replaced. The list is then sorted newest-updated first
        // and cut to MaxSessions, so the least recently updated sessions drop off.
        _sessions.RemoveAll(s => s.Id == id);
        _sessions.Add(session);
        _sessions = _sessions.OrderByDescending(s => s.UpdatedAt).Take(ChatHistoryStore.MaxSessions).ToList();
        await _history.SaveAsync(_sessions);
        RefreshSessions();
    }

    private Task OpenSessionAsync(ChatSessionRecord? session)
    {
        // Bubbles are rebuilt from the stored messages, and the session id is adopted so the next
        // save overwrites this record instead of creating a new one.
        if (session is null || IsSending) return Task.CompletedTask;
        Bubbles.Clear();
        foreach (var message in session.Messages)
            Bubbles.Add(new ChatBubble { IsUser = message.Role == "user", Content = message.Content, CreatedAt = message.CreatedAt, Failed = message.Failed });
        _currentSessionId = session.Id;
        Input = string.Empty;
        ErrorText = null;
        StatusText = "AI 就绪";
        IsHistoryOpen = false;
        return Task.CompletedTask;
    }

    private async Task DeleteSessionAsync(ChatSessionRecord? session)
    {
        if (session is null || IsSending) return;
        _sessions.RemoveAll(item => item.Id == session.Id);
        RefreshSessions();
        // Deleting the open session also clears the page, and the next save starts a new record.
        if (_currentSessionId == session.Id)
        {
            Bubbles.Clear();
            _currentSessionId = null;
        }
        await _history.SaveAsync(_sessions);
    }

    public void Dispose() => _lifetime.Cancel();
}
