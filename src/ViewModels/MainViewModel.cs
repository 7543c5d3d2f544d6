/*
 * Acts as the shell view model for a XAML client. The constructor builds every API client, local
 * service and child view model from environment variables and the stored tokens. Selecting a
 * module or calls tab starts or stops each child's polling to match. Sign-in and token refresh
 * feed every server call, and one WebSocket connection, serialized by `_connectLock`, routes
 * server envelopes to local tool and browser task handlers. Browser task callbacks, connection
 * events and library counts reach the bound properties through `Post`, which runs them on the
 * synchronization context captured at construction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using Calnolin.Client.Services;
using Calnolin.Client.Common;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// Implements `ICreativeChatShell` so `CreativeChatCoordinator` can read the current module and
/// sign-in state, navigate, and switch chat mode and creative polling through the explicit members
/// below.
/// </summary>
public sealed class MainViewModel : ICreativeChatShell, INotifyPropertyChanged, IAsyncDisposable
{
    // ===== 广告创意导航接线 =====
    private bool _isCreativeChat;
    /// <summary>
    /// The setter stores nothing itself. It only forwards to the coordinator, and `_isCreativeChat`
    /// changes only in `ApplyCreativeChatMode`, so a binding that sets this sees a new value only
    /// if the coordinator calls back through that member.
    /// </summary>
    public bool IsCreativeChat  // XAML 绑定用
    {
        get => _isCreativeChat;
        set => _coordinator?.SetCreativeChat(value);
    }
    public bool IsAssistantChat => !_isCreativeChat;  // XAML 绑定用
    public AsyncRelayCommand<string> SwitchChatModeCommand { get; private set; } = null!;
    string ICreativeChatShell.CurrentModule => _selectedModule;
    bool ICreativeChatShell.SignedIn => Creative.SignedIn;
    /// <summary>
    /// Raises `CurrentModuleSubtitle` as well, because the "chat" case of that switch reads
    /// `IsCreativeChat`.
    /// </summary>
    void ICreativeChatShell.ApplyCreativeChatMode(bool creative)
    {
        _isCreativeChat = creative;
        OnPropertyChanged(nameof(IsCreativeChat));
        OnPropertyChanged(nameof(IsAssistantChat));
        OnPropertyChanged(nameof(CurrentModuleSubtitle));
    }
    void ICreativeChatShell.Navigate(string module) => SelectModule(module);
    /// <summary>
    /// The task from `ActivateAsync` is discarded, because the interface member returns void.
    /// </summary>
    void ICreativeChatShell.StartCreativePolling() => Creative.ActivateAsync();
    void ICreativeChatShell.StopCreativePolling() => Creative.Deactivate();
    private CreativeChatCoordinator _coordinator = null!;

    /// <summary>
    /// Must run after `Creative` is assigned, since the coordinator and the lazy `Chat` read both
    /// take it. The constructor calls it only after all child view models exist.
    /// </summary>
    private void InitCreativeChat()
    {
        _coordinator = new CreativeChatCoordinator(Creative, this);
        // The command does its work synchronously and returns an already completed task, so it
        // only fits the async command type.
        SwitchChatModeCommand = new AsyncRelayCommand<string>(mode =>
        {
            _coordinator.SwitchChatMode(mode);
            return Task.CompletedTask;
        });
        _ = Creative.Chat;   // 初始化懒加载
    }

    /// <summary>
    /// Null-conditional, so these are no-ops if called before `InitCreativeChat` has assigned the
    /// coordinator.
    /// </summary>
    private void SyncCreativePolling() => _coordinator?.SyncPolling();
    private void ResetCreativeChatSession() => _coordinator?.ResetSession();
    private readonly AuthService _auth;
    private readonly ServerConnection _connection = new();
    private readonly TokenStore _tokens = new(TokenStore.DefaultPath);
    private readonly IBrowserProvider _browserProvider;
    private readonly ServerBrowserPlanner _browserPlanner;
    private readonly BrowserTaskExecutor _browser;
    private readonly BrowserTaskApiClient _browserTasks;
    private readonly VoiceApiClient _voices;
    private readonly DeviceApiClient _devices;
    private readonly BillingApiClient _billing;
    private readonly CreativeApiClient _creative;
    private readonly CallJobApiClient _callJobs;
    private readonly ScriptApiClient _scripts;
    private readonly ContactApiClient _contacts;
    private readonly MicrophoneRecorder _recorder;
    private readonly ChatService _chat;
    private readonly LocalLibraryService _localLibrary;
    private readonly LocalToolService _localTools;
    /// <summary>
    /// Captured when the field is initialized, so it is the context of the thread that constructs
    /// the view model. When there is none, `Post` runs actions inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly Uri _apiBase;
    /// <summary>
    /// Serializes connect, reconnect and dispose. `ConnectAsync` only tries it without waiting, so
    /// a second connect click during an attempt returns at once, while `ReconnectLoopAsync` and
    /// `DisposeAsync` wait for it.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private bool _loggingIn;
    /// <summary>
    /// True only after a connect succeeds. It is cleared while an attempt is running, on failure
    /// and on dispose, and `OnDisconnected` starts the reconnect loop only while it is true.
    /// </summary>
    private bool _shouldReconnect;
    private bool _disposed;
    /// <summary>
    /// An int rather than a bool so `Interlocked.Exchange` can use it as a single-run flag for
    /// `ReconnectLoopAsync`.
    /// </summary>
    private int _reconnecting;

    private string _email = string.Empty;
    private string _authStatus = "未登录";
    private bool _canLogin = true;
    private string _serverStatus = "服务端未连接";
    private string _localKnowledgeStatus = "未连接本地索引";
    private string _browserStatus = "浏览器宿主未连接";
    private string _activeBrowserTask = "当前没有运行中的浏览器任务";
    private string? _activeBrowserTaskId;
    private BrowserApprovalViewModel? _pendingApproval;
    private bool _browserConnected;
    private string _browserConnectionText = "浏览器扩展未连接";
    private bool _isBrowserLogOpen;
    private string _statusText = "客户端已启动";
    private string _selectedModule = "dashboard";
    private string _callsTab = "lines";

    public MainViewModel()
    {
        // Trailing slashes are trimmed and exactly one is added back, so a value ending in "v1//"
        // or "v1" both become one ending in "v1/". A value that is not an absolute URI falls back
        // to the built-in base.
        var apiBase = Environment.GetEnvironmentVariable("CALNOLIN_API_BASE") ?? "https://service.example/api/v1";
        _apiBase = Uri.TryCreate(apiBase.TrimEnd('/') + "/", UriKind.Absolute, out var uri) ? uri : new Uri("https://service.example/api/v1/");
        _auth = new AuthService(_apiBase.ToString());
        _chat = new ChatService(_apiBase.ToString());
        // Only the presence of a stored token is checked here. Expiry is handled later by
        // `EnsureAccessTokenAsync` on the first call that needs a token.
        if (_tokens.Current is not null)
        {
            _authStatus = "已登录";
        }
        _browserProvider = CreateBrowserProvider();
        // 扩展桥的连接状态变化时刷新界面
        if (_browserProvider is ExtensionBrowserProvider ext)
        {
            ext.ConnectionChanged += OnBrowserConnectionChanged;
            _browserConnected = ext.IsConnected;
            _browserConnectionText = ExtensionConnectionText(_browserConnected);
            _ = StartBrowserBridgeAsync(ext);
        }
        else
        {
            _browserConnectionText = "本机浏览器模式（未启用扩展）";
        }
        // The planner gets a synchronous getter that reads the stored access token as is. The REST
        // clients below get `GetCurrentAccessTokenAsync`, which refreshes an expired token first.
        _browserPlanner = new ServerBrowserPlanner(_apiBase.ToString(), () => _tokens.Current?.AccessToken);
        _browserTasks = new BrowserTaskApiClient(_apiBase.ToString());
        _voices = new VoiceApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _devices = new DeviceApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _billing = new BillingApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _creative = new CreativeApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _callJobs = new CallJobApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _scripts = new ScriptApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _contacts = new ContactApiClient(_apiBase.ToString(), GetCurrentAccessTokenAsync);
        _recorder = new MicrophoneRecorder();
        // The executor reports back through these delegates: progress, approval, notices and
        // finish. Each of these handlers marshals its UI work through `Post`.
        _browser = new BrowserTaskExecutor(SendAsync, SetBrowserStatus, _browserProvider, _browserPlanner, RequestBrowserApprovalAsync, NotifyBrowser, OnBrowserProgress, OnBrowserFinished);
        _localLibrary = new LocalLibraryService(null, CreateEmbeddingProvider());
        _localTools = new LocalToolService(SendAsync, SetStatus, _localLibrary);
        // Children get lambdas rather than values, so each call reads the current token store and
        // sees sign-in or sign-out without being rebuilt.
        Chat = new ChatViewModel(_chat, () => _tokens.Current);
        Knowledge = new KnowledgeViewModel(_localLibrary);
        Product = new ProductViewModel(_localLibrary, () => _tokens.Current?.AccountId ?? 0);
        Media = new MediaLibraryViewModel(_localLibrary);
        Voice = new VoiceViewModel(_voices, null, _recorder);
        Lines = new LineStatusViewModel(_devices, () => _tokens.Current is not null);
        Account = new AccountViewModel(_billing, ChangePasswordAsync, () => _tokens.Current is not null);
        Creative = new CreativeViewModel(_creative, _billing, () => _tokens.Current is not null);
        Outbound = new OutboundCallViewModel(_callJobs, _scripts, _contacts, _devices, () => _tokens.Current is not null);
        // Any change in the three local libraries re-queries the counts shown in
        // `LocalKnowledgeStatus`.
        Knowledge.Changed += OnLibraryChanged;
        Product.Changed += OnLibraryChanged;
        Media.Changed += OnLibraryChanged;
        InitCreativeChat();
        _connection.EnvelopeReceived += OnEnvelopeReceived;
        _connection.Disconnected += OnDisconnected;
        // Brings polling in line with the start module "dashboard". Lines activate, and outbound
        // stays off because it also needs a signed-in token.
        SyncLinePolling();
        SyncOutboundPolling();
        ConnectCommand = new AsyncRelayCommand(ConnectAsync);
        // Can execute only while a task id is tracked. `OnBrowserProgress` calls
        // `RaiseCanExecuteChanged` whenever that id may have changed.
        StopBrowserTaskCommand = new AsyncRelayCommand(StopBrowserTaskAsync, () => _activeBrowserTaskId is not null);
        ToggleBrowserLogCommand = new AsyncRelayCommand(() =>
        {
            IsBrowserLogOpen = !IsBrowserLogOpen;
            return Task.CompletedTask;
        });
        // Started without awaiting. `InitializeLocalLibraryAsync` catches its own failures and
        // shows them in `LocalKnowledgeStatus`.
        _ = InitializeLocalLibraryAsync();
    }

    public ChatViewModel Chat { get; }
    public KnowledgeViewModel Knowledge { get; }
    public ProductViewModel Product { get; }
    public MediaLibraryViewModel Media { get; }
    public VoiceViewModel Voice { get; }
    public LineStatusViewModel Lines { get; }
    public AccountViewModel Account { get; }
    public CreativeViewModel Creative { get; }
    public OutboundCallViewModel Outbound { get; }
    public ObservableCollection<BrowserLogEntry> BrowserLog { get; } = new();
    public ICommand ConnectCommand { get; }
    public AsyncRelayCommand StopBrowserTaskCommand { get; }
    public AsyncRelayCommand ToggleBrowserLogCommand { get; }

    #region 浏览器任务状态（权威，可回放）

    /// <summary>
    /// Raised on the UI context together with setting `PendingApproval`, once for each approval
    /// request.
    /// </summary>
    public event EventHandler<BrowserApprovalViewModel>? ApprovalRequested;

    /// <summary>
    /// The setter also notifies `HasActiveBrowserTask`. That value actually reads
    /// `_activeBrowserTaskId`, so `OnBrowserProgress` raises it again after updating the id.
    /// </summary>
    public string ActiveBrowserTask
    {
        get => _activeBrowserTask;
        private set
        {
            if (_activeBrowserTask == value)
            {
                return;
            }
            _activeBrowserTask = value;
            OnPropertyChanged(nameof(ActiveBrowserTask));
            OnPropertyChanged(nameof(HasActiveBrowserTask));
        }
    }

    /// <summary>
    /// Derived from the tracked id, not from the display text, so terminal states that keep a
    /// message still report no active task.
    /// </summary>
    public bool HasActiveBrowserTask => _activeBrowserTaskId is not null;

    public BrowserApprovalViewModel? PendingApproval
    {
        get => _pendingApproval;
        private set => SetField(ref _pendingApproval, value);
    }

    #endregion

    public string Email
    {
        get => _email;
        set => SetField(ref _email, value);
    }

    public string AuthStatus
    {
        get => _authStatus;
        private set => SetField(ref _authStatus, value);
    }

    public bool CanLogin
    {
        get => _canLogin;
        private set => SetField(ref _canLogin, value);
    }

    public string ServerStatus
    {
        get => _serverStatus;
        private set => SetField(ref _serverStatus, value);
    }

    public string LocalKnowledgeStatus
    {
        get => _localKnowledgeStatus;
        private set => SetField(ref _localKnowledgeStatus, value);
    }

    public string BrowserStatus
    {
        get => _browserStatus;
        private set => SetField(ref _browserStatus, value);
    }

    public bool BrowserConnected
    {
        get => _browserConnected;
        private set => SetField(ref _browserConnected, value);
    }

    public string BrowserConnectionText
    {
        get => _browserConnectionText;
        private set => SetField(ref _browserConnectionText, value);
    }

    /// <summary>
    /// Notifies `BrowserLogToggleText` too, since that label is derived from the same field.
    /// </summary>
    public bool IsBrowserLogOpen
    {
        get => _isBrowserLogOpen;
        private set
        {
            if (_isBrowserLogOpen == value)
            {
                return;
            }
            _isBrowserLogOpen = value;
            OnPropertyChanged(nameof(IsBrowserLogOpen));
            OnPropertyChanged(nameof(BrowserLogToggleText));
        }
    }

    public string BrowserLogToggleText => _isBrowserLogOpen ? "收起记录" : "操作记录";

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string ApiBaseText => _apiBase.ToString();

    // 导航状态
    public bool IsDashboardSelected => _selectedModule == "dashboard";
    /// <summary>
    /// Each flag compares the single `_selectedModule` string, so at most one is true.
    /// `SelectModule` only ever stores one of these ten names.
    /// </summary>
    public bool IsChatSelected => _selectedModule == "chat";
    public bool IsKnowledgeSelected => _selectedModule == "knowledge";
    public bool IsProductSelected => _selectedModule == "product";
    public bool IsMediaSelected => _selectedModule == "media";
    public bool IsCreativeSelected => _selectedModule == "creative";
    public bool IsCallsSelected => _selectedModule == "calls";
    public bool IsOutboundSelected => _selectedModule == "outbound";
    public bool IsAccountSelected => _selectedModule == "account";
    public bool IsSettingsSelected => _selectedModule == "settings";
    /// <summary>
    /// The `Show` properties mirror the `Is...Selected` flags one to one, and `SelectModule`
    /// notifies both sets.
    /// </summary>
    public bool ShowDashboard => IsDashboardSelected;
    public bool ShowChat => IsChatSelected;
    public bool ShowKnowledge => IsKnowledgeSelected;
    public bool ShowProduct => IsProductSelected;
    public bool ShowMedia => IsMediaSelected;
    public bool ShowCreative => IsCreativeSelected;
    public bool ShowCalls => IsCallsSelected;
    public bool ShowOutbound => IsOutboundSelected;
    public bool ShowAccount => IsAccountSelected;
    public bool ShowSettings => IsSettingsSelected;
    /// <summary>
    /// "dashboard" falls to the default title, as would any other value.
    /// </summary>
    public string CurrentModuleTitle => _selectedModule switch
    {
        "chat" => "AI 对话",
        "knowledge" => "知识库",
        "product" => "产品库",
        "media" => "素材库",
        "creative" => "广告创意",
        "calls" => "通话线路",
        "outbound" => "外呼",
        "account" => "账户与套餐",
        "settings" => "连接设置",
        _ => "工作台",
    };
    /// <summary>
    /// The "chat" subtitle depends on the creative chat mode, which is why `ApplyCreativeChatMode`
    /// notifies this property.
    /// </summary>
    public string CurrentModuleSubtitle => _selectedModule switch
    {
        "chat" => IsCreativeChat ? "广告创意创作" : "内部运营助手，随时整理客户与任务信息",
        "knowledge" => "文档全部留在本机，支持全文搜索",
        "product" => "SKU、价格、库存与属性，本地管理",
        "media" => "图片与视频素材，本地管理",
        "creative" => "上传产品图，生成广告视频与创意图片",
        "calls" => "设备线路、外呼与通话运行状态",
        "outbound" => "选择剧本与设备，发起 AI 外呼并跟踪任务状态",
        "account" => "当前套餐、用量余额、购买套餐与登录密码",
        "settings" => "服务端连接、登录与本地运行参数",
        _ => "本地能力、自动化与通话的统一视图",
    };
    public string SelectedModule => _selectedModule;
    /// <summary>
    /// Accepts any string. Only "lines" and "voice" set a tab flag, so any other value makes both
    /// flags false. Voice polling is re-synced on every change.
    /// </summary>
    public string CallsTab
    {
        get => _callsTab;
        set
        {
            if (_callsTab == value)
            {
                return;
            }
            _callsTab = value;
            OnPropertyChanged(nameof(CallsTab));
            OnPropertyChanged(nameof(IsLinesTab));
            OnPropertyChanged(nameof(IsVoiceTab));
            SyncVoicePolling();
        }
    }
    public bool IsLinesTab => _callsTab == "lines";
    public bool IsVoiceTab => _callsTab == "voice";

    /// <summary>
    /// Unknown names and re-selecting the current module are ignored, so no notifications or
    /// polling changes happen. Example: going from "dashboard" to "calls" with the voice tab open
    /// keeps lines polling, starts voice, and leaves outbound and creative as `SyncPolling`
    /// decides. Entering "account" also activates the account view each time.
    /// </summary>
    public void SelectModule(string module)
    {
        if (module is not ("dashboard" or "knowledge" or "chat" or "product" or "account" or "media" or "calls" or "creative" or "outbound" or "settings"))
        {
            return;
        }
        if (_selectedModule == module)
        {
            return;
        }
        _selectedModule = module;
        OnPropertyChanged(nameof(SelectedModule));
        OnPropertyChanged(nameof(IsDashboardSelected));
        OnPropertyChanged(nameof(IsChatSelected));
        OnPropertyChanged(nameof(IsKnowledgeSelected));
        OnPropertyChanged(nameof(IsProductSelected));
        OnPropertyChanged(nameof(IsMediaSelected));
        OnPropertyChanged(nameof(IsCreativeSelected));
        OnPropertyChanged(nameof(IsCallsSelected));
        OnPropertyChanged(nameof(IsOutboundSelected));
        OnPropertyChanged(nameof(IsAccountSelected));
        OnPropertyChanged(nameof(IsSettingsSelected));
        OnPropertyChanged(nameof(ShowDashboard));
        OnPropertyChanged(nameof(ShowChat));
        OnPropertyChanged(nameof(ShowKnowledge));
        OnPropertyChanged(nameof(ShowProduct));
        OnPropertyChanged(nameof(ShowMedia));
        OnPropertyChanged(nameof(ShowCreative));
        OnPropertyChanged(nameof(ShowCalls));
        OnPropertyChanged(nameof(ShowOutbound));
        OnPropertyChanged(nameof(ShowAccount));
        OnPropertyChanged(nameof(ShowSettings));
        OnPropertyChanged(nameof(CurrentModuleTitle));
        OnPropertyChanged(nameof(CurrentModuleSubtitle));
        SyncLinePolling();
        SyncCreativePolling();
        SyncOutboundPolling();
        SyncVoicePolling();
        // Account activation happens only on entering the account page. `Account` has no matching
        // deactivate call in this class.
        if (module == "account")
        {
            Account.ActivateAsync();
        }
    }

    /// <summary>
    /// Line status polls on both the dashboard and the calls page. Sign-in gating is left to the
    /// `LineStatusViewModel`'s own lambda.
    /// </summary>
    private void SyncLinePolling()
    {
        if (_selectedModule is "dashboard" or "calls")
        {
            Lines.ActivateAsync();
        }
        else
        {
            Lines.Deactivate();
        }
    }

    private void SyncVoicePolling()
    {
        // Voices load and poll only while the calls page shows its voice tab.
        if (_selectedModule == "calls" && _callsTab == "voice")
        {
            Voice.ActivateAsync();
        }
        else
        {
            Voice.Deactivate();
        }
    }

    private void SyncOutboundPolling()
    {
        // Outbound also requires a stored token, which is why `LoginAsync` re-runs this sync after
        // storing new tokens.
        if (_selectedModule == "outbound" && _tokens.Current is not null)
        {
            Outbound.ActivateAsync();
        }
        else
        {
            Outbound.Deactivate();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Clearing the store first means every child lambda now sees no token or false. The children
    /// and the creative chat session are then reset so no account data stays on screen.
    /// </summary>
    public void Logout()
    {
        _tokens.Clear();
        AuthStatus = "未登录";
        Voice.Reset();
        Lines.Reset();
        Account.Reset();
        Outbound.Reset();
        ResetCreativeChatSession();
    }

    /// <summary>
    /// The `_loggingIn` flag and `CanLogin` block overlapping logins. The checks run in order:
    /// endpoint policy, then empty email or password. On success the tokens are stored before the
    /// polling syncs, so modules gated on sign-in start. On any failure the store is cleared and
    /// the exception message goes to `StatusText`.
    /// </summary>
    public async Task LoginAsync(string password)
    {
        if (_loggingIn)
        {
            return;
        }
        if (!EndpointPolicy.Allows(_apiBase, "https", "http"))
        {
            AuthStatus = "非本机地址必须使用 HTTPS";
            return;
        }
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(password))
        {
            AuthStatus = "请输入邮箱和密码";
            return;
        }
        _loggingIn = true;
        CanLogin = false;
        try
        {
            AuthStatus = "登录中…";
            // The email is trimmed, but the password is sent exactly as entered.
            var tokens = await _auth.LoginAsync(Email.Trim(), password, CancellationToken.None);
            _tokens.Set(tokens);
            AuthStatus = $"已登录：user {tokens.UserId}";
            SyncLinePolling();
            SyncCreativePolling();
            SyncOutboundPolling();
            SyncVoicePolling();
            Account.RefreshAsync();
        }
        catch (Exception ex)
        {
            _tokens.Clear();
            AuthStatus = "登录失败";
            StatusText = ex.Message;
        }
        finally
        {
            _loggingIn = false;
            CanLogin = true;
        }
    }

    /// <summary>
    /// Passed to `AccountViewModel` as a delegate. Failures propagate as exceptions to that caller,
    /// and the token pair returned by the server replaces the stored one.
    /// </summary>
    private async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        if (!EndpointPolicy.Allows(_apiBase, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }
        var tokens = await _auth.ChangePasswordAsync(currentPassword, newPassword, CancellationToken.None);
        _tokens.Set(tokens);
    }

    /// <summary>
    /// The order matters. The library must be initialized before counts or loads run, and the first
    /// failure skips every later step.
    /// </summary>
    private async Task InitializeLocalLibraryAsync()
    {
        try
        {
            await _localLibrary.InitializeAsync();
            await RefreshLocalCountsAsync();
            await Knowledge.LoadAllAsync();
            await Product.LoadAllAsync();
            await Media.LoadAllAsync();
        }
        catch (Exception ex)
        {
            Post(() => LocalKnowledgeStatus = "本地三库初始化失败：" + ex.Message);
        }
    }

    private void OnLibraryChanged()
    {
        _ = RefreshLocalCountsAsync();
    }

    /// <summary>
    /// Called at startup and after each library change. `Post` keeps the status text update on the
    /// UI context even if the await resumed elsewhere.
    /// </summary>
    private async Task RefreshLocalCountsAsync()
    {
        try
        {
            var counts = await _localLibrary.CountsAsync();
            Post(() => LocalKnowledgeStatus = $"产品 {counts.Products} · 知识 {counts.KnowledgeDocuments} 文档 / {counts.KnowledgeChunks} 片段 · 素材 {counts.MediaAssets}");
        }
        catch (Exception ex)
        {
            Post(() => LocalKnowledgeStatus = "本地三库读取失败：" + ex.Message);
        }
    }

    private async Task ConnectAsync()
    {
        // A zero timeout makes this a try-lock, so a connect already in progress, a reconnect or a
        // dispose causes this call to return without doing anything.
        if (!await _connectLock.WaitAsync(0))
        {
            return;
        }
        try
        {
            if (_disposed)
            {
                return;
            }
            // The endpoint is re-read from the environment on every connect, and must pass the
            // `EndpointPolicy` check for "wss" or "ws" before anything is sent.
            var endpointText = Environment.GetEnvironmentVariable("CALNOLIN_SERVER_WS") ?? "wss://service.example/ws/client";
            if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint) || !EndpointPolicy.Allows(endpoint, "wss", "ws"))
            {
                StatusText = "CALNOLIN_SERVER_WS 必须是 wss://，或本机 ws:// 地址";
                return;
            }
            // Cleared while the attempt runs, so a `Disconnected` event raised during it does not
            // start the reconnect loop. It is set only once the connect succeeds.
            _shouldReconnect = false;
            try
            {
                await ConnectCoreAsync(endpoint);
                _shouldReconnect = true;
            }
            catch (Exception ex)
            {
                _shouldReconnect = false;
                ServerStatus = "服务端连接失败";
                StatusText = ex.Message;
                await _connection.CloseAsync();
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// The token is refreshed first if expired, and throws when signed out. A first failed connect,
    /// whatever the cause, triggers one token refresh and one retry with a fresh 15-second timeout.
    /// If the refresh fails, the original exception is rethrown. Local tools are registered only
    /// after a connection succeeds.
    /// </summary>
    private async Task ConnectCoreAsync(Uri endpoint)
    {
        await EnsureAccessTokenAsync();
        var tokens = _tokens.Current ?? throw new InvalidOperationException("未登录");
        ServerStatus = "正在连接…";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _connection.ConnectAsync(endpoint, tokens.AccessToken, timeout.Token);
        }
        catch
        {
            if (!await TryRefreshAsync())
            {
                throw;
            }
            tokens = _tokens.Current ?? throw new InvalidOperationException("刷新后无 token");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _connection.ConnectAsync(endpoint, tokens.AccessToken, timeout.Token);
        }
        ServerStatus = "服务端已连接";
        StatusText = "WebSocket 已连接";
        await _localTools.RegisterAsync();
    }

    /// <summary>
    /// Only one loop runs at a time. Attempts wait 2, 4, 6, 8 and 10 seconds (the 30-second cap is
    /// not reached within five attempts). Each attempt takes the connect lock and re-checks dispose
    /// and reconnect flags. The loop stops at the first success or after five failures, each shown
    /// as "n/5" in `StatusText`.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        // `Exchange` returns the previous value, so 1 means another loop already owns the flag.
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1)
        {
            return;
        }
        try
        {
            var endpointText = Environment.GetEnvironmentVariable("CALNOLIN_SERVER_WS") ?? "wss://service.example/ws/client";
            if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint) || !EndpointPolicy.Allows(endpoint, "wss", "ws"))
            {
                return;
            }
            for (var attempt = 1; attempt <= 5 && !_disposed && _shouldReconnect; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, attempt * 2)));
                try
                {
                    await _connectLock.WaitAsync();
                    try
                    {
                        if (_disposed || !_shouldReconnect)
                        {
                            return;
                        }
                        await ConnectCoreAsync(endpoint);
                        _shouldReconnect = true;
                        return;
                    }
                    finally
                    {
                        _connectLock.Release();
                    }
                }
                catch (Exception ex)
                {
                    StatusText = $"重连失败（{attempt}/5）：{ex.Message}";
                }
            }
        }
        finally
        {
            // The flag is released on every exit, including the early return for an invalid
            // endpoint, so a later disconnect can start a new loop.
            Interlocked.Exchange(ref _reconnecting, 0);
        }
    }

    /// <summary>
    /// Handed to the REST clients. It returns an empty string when signed out. When a stored token
    /// exists, it may refresh it, and it throws when that refresh fails, so the error reaches the
    /// calling client.
    /// </summary>
    private async Task<string> GetCurrentAccessTokenAsync()
    {
        if (_tokens.Current is null)
        {
            return string.Empty;
        }
        await EnsureAccessTokenAsync();
        return _tokens.Current?.AccessToken ?? string.Empty;
    }

    /// <summary>
    /// Does nothing while the stored token is unexpired at the current UTC time. Otherwise a failed
    /// refresh becomes an exception asking the user to sign in again.
    /// </summary>
    private async Task EnsureAccessTokenAsync()
    {
        if (!_tokens.IsExpired(DateTimeOffset.UtcNow))
        {
            return;
        }
        if (!await TryRefreshAsync())
        {
            throw new InvalidOperationException("登录已过期，请重新登录");
        }
    }

    /// <summary>
    /// Returns false without a network call when the base fails the endpoint policy or no refresh
    /// token is stored. On success the new pair replaces the stored tokens.
    /// </summary>
    private async Task<bool> TryRefreshAsync()
    {
        if (!EndpointPolicy.Allows(_apiBase, "https", "http"))
        {
            return false;
        }
        var current = _tokens.Current;
        if (current is null || string.IsNullOrWhiteSpace(current.RefreshToken))
        {
            return false;
        }
        try
        {
            var refreshed = await _auth.RefreshAsync(current.RefreshToken, CancellationToken.None);
            _tokens.Set(refreshed);
            AuthStatus = "token 已刷新";
            return true;
        }
        catch (AuthRequestException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.BadRequest)
        {
            // 仅确定性认证失败才清除本地登录态（暂时失败保留 token，避免抖动导致强制下线）
            _tokens.Clear();
            AuthStatus = "登录已过期";
            return false;
        }
        catch
        {
            AuthStatus = "暂时无法刷新登录状态";
            return false;
        }
    }

    private async Task SendAsync(string type, string requestId, object data, CancellationToken cancellationToken)
    {
        await _connection.SendAsync(type, requestId, data, cancellationToken);
    }

    /// <summary>
    /// The handler's task is discarded, so each branch of `HandleEnvelopeAsync` catches its own
    /// exceptions into `StatusText`.
    /// </summary>
    private void OnEnvelopeReceived(object? sender, ServerEnvelope envelope)
    {
        Post(() => _ = HandleEnvelopeAsync(envelope));
    }

    /// <summary>
    /// Envelope types not listed here are ignored. The four browser task types all go to the same
    /// executor entry point.
    /// </summary>
    private async Task HandleEnvelopeAsync(ServerEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case "session.ready":
                ServerStatus = "服务端已连接";
                break;
            case "tool.call":
                try
                {
                    await _localTools.HandleAsync(envelope);
                }
                catch (Exception ex)
                {
                    StatusText = ex.Message;
                }
                break;
            case "browser.task.start":
            case "browser.task.resume":
            case "browser.task.cancel":
            case "browser.task.approval.required":
                try
                {
                    await _browser.HandleAsync(envelope);
                }
                catch (Exception ex)
                {
                    StatusText = ex.Message;
                }
                break;
            case "error":
                StatusText = ReadErrorMessage(envelope.Data);
                break;
        }
    }

    /// <summary>
    /// 本地取消：通过 REST 取消任务，停止本地执行并提示。
    /// </summary>
    private async Task StopBrowserTaskAsync()
    {
        // The id is copied once, so a progress update arriving during the awaits below cannot
        // change which task is cancelled.
        var taskId = _activeBrowserTaskId;
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }
        try
        {
            // The server cancel runs first. If it throws, `CancelLocal` and the toast are skipped
            // and the error is reported through `AsyncGuard`.
            await _browserTasks.CancelAsync(taskId, _tokens.Current?.AccessToken);
            _browser.CancelLocal(taskId, "user_cancel");
            Toast.Show("已停止浏览器任务");
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "停止浏览器任务");
        }
    }

    /// <summary>
    /// 推进任务状态（权威；REST 轮询与 WS 推送都走这里做幂等推进）。
    /// </summary>
    private void OnBrowserProgress(BrowserTaskProgress progress)
    {
        // Runs on the UI context. Example: state "running", step 2, total 5 gives the log step
        // "2/5" and the text "任务 X · 第 2/5 步 · msg". With total 0, the step part is left out of
        // both.
        Post(() =>
        {
            AddBrowserLog(progress.Message, progress.State, progress.Total > 0 ? $"{progress.Step}/{progress.Total}" : string.Empty);
            switch (progress.State)
            {
                // The three terminal states clear the tracked id after setting the text, so the
                // stop command and `HasActiveBrowserTask` turn off.
                case "completed":
                    ActiveBrowserTask = $"任务 {progress.TaskId} 已完成";
                    _activeBrowserTaskId = null;
                    break;
                case "failed":
                    ActiveBrowserTask = $"任务 {progress.TaskId} 失败：{progress.Message}";
                    _activeBrowserTaskId = null;
                    break;
                case "cancelled":
                    ActiveBrowserTask = $"任务 {progress.TaskId} 已停止";
                    _activeBrowserTaskId = null;
                    break;
                case "await_approval":
                    _activeBrowserTaskId = progress.TaskId;
                    ActiveBrowserTask = $"任务 {progress.TaskId} · {progress.Message}";
                    break;
                default:
                    _activeBrowserTaskId = progress.TaskId;
                    ActiveBrowserTask = progress.Total > 0
                        ? $"任务 {progress.TaskId} · 第 {progress.Step}/{progress.Total} 步 · {progress.Message}"
                        : $"任务 {progress.TaskId} · {progress.Message}";
                    break;
            }
            // Raised again here because the `ActiveBrowserTask` setter notified before the id was
            // updated above.
            OnPropertyChanged(nameof(HasActiveBrowserTask));
            StopBrowserTaskCommand.RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// Errors log as "failed" and other notices as "cancelled", and each notice is also shown as a
    /// toast.
    /// </summary>
    private void NotifyBrowser(string message, bool isError)
    {
        Post(() =>
        {
            AddBrowserLog(message, isError ? "failed" : "cancelled", "");
            Toast.Show(message, isError);
        });
    }

    /// <summary>
    /// 浏览器任务终态落入聊天（唯一往聊天注入浏览器文本的入口）。
    /// </summary>
    private void OnBrowserFinished(BrowserTaskFinished finished)
    {
        // Only tasks whose source is "chat" write to the chat. Any state other than "completed" is
        // reported as a failure with its message.
        if (finished.Source != "chat")
        {
            return;
        }
        // A blank goal falls back to a generic label, and an empty result text adds no second
        // line.
        var goal = string.IsNullOrWhiteSpace(finished.Goal) ? "浏览器任务" : finished.Goal;
        var text = finished.State == "completed"
            ? $"浏览器任务已完成：{goal}" + (finished.ResultText.Length > 0 ? "\n" + finished.ResultText : string.Empty)
            : $"浏览器任务失败：{goal}\n原因：{finished.Message}";
        Post(() => Chat.AppendAssistantNote(text));
    }

    /// <summary>
    /// Newest entries go on top. After each insert the oldest are removed from the end, so the log
    /// holds at most 200 entries.
    /// </summary>
    private void AddBrowserLog(string text, string state, string step = "")
    {
        BrowserLog.Insert(0, new BrowserLogEntry(DateTime.Now.ToString("HH:mm:ss"), step, text, state));
        while (BrowserLog.Count > 200)
        {
            BrowserLog.RemoveAt(BrowserLog.Count - 1);
        }
    }

    private void OnBrowserConnectionChanged()
    {
        if (_browserProvider is not ExtensionBrowserProvider ext)
        {
            return;
        }
        // The connection state is read when the event fires, then compared on the UI context, so
        // repeated events with the same state add no duplicate log lines.
        var connected = ext.IsConnected;
        Post(() =>
        {
            if (BrowserConnected == connected)
            {
                return;
            }
            BrowserConnected = connected;
            BrowserConnectionText = ExtensionConnectionText(connected);
            AddBrowserLog(connected ? "浏览器扩展已连接" : "浏览器扩展已断开", connected ? "info" : "warning");
        });
    }

    private static string ExtensionConnectionText(bool connected) =>
        connected ? "浏览器扩展已连接" : "浏览器扩展未连接";

    /// <summary>
    /// 后台启动扩展桥接，避免端口不可用时卡住 UI 构造。
    /// </summary>
    private static async Task StartBrowserBridgeAsync(ExtensionBrowserProvider provider)
    {
        // Start failures are only reported. The provider then stays disconnected, and the
        // connection text reflects that.
        try
        {
            await provider.StartAsync();
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "启动浏览器桥接");
        }
    }

    /// <summary>
    /// 请求敏感步骤人工审批；返回 approve / reject（超时按 reject）。
    /// 展示交本地界面。
    /// </summary>
    private Task<string> RequestBrowserApprovalAsync(BrowserApprovalRequest request, CancellationToken cancellationToken)
    {
        // Resolves with whatever decision the view model's `Decided` event delivers.
        // `RunContinuationsAsynchronously` keeps the awaiting executor from running inline inside
        // that event handler, and `TrySetResult` ignores any second decision. Cancelling the token
        // expires the dialog view model.
        var viewModel = new BrowserApprovalViewModel(request);
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewModel.Decided += decision =>
        {
            Post(() => PendingApproval = null);
            completion.TrySetResult(decision);
        };
        cancellationToken.Register(() => viewModel.Expire());
        // Showing the request and raising `ApprovalRequested` happen together on the UI context,
        // after the `Decided` handler is attached.
        Post(() =>
        {
            PendingApproval = viewModel;
            ApprovalRequested?.Invoke(this, viewModel);
        });
        return completion.Task;
    }

    /// <summary>
    /// Example: a payload with code "quota" and message "x" gives "quota: x". Without a code, the
    /// message alone is used, and the default text when that is missing too. A non-object payload
    /// always gives the default. Both fields are read with `GetString`, so they are expected to be
    /// JSON strings or null.
    /// </summary>
    private static string ReadErrorMessage(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return "服务端返回错误";
        }
        var code = data.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null;
        var message = data.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
        return string.IsNullOrWhiteSpace(code) ? message ?? "服务端返回错误" : code + ": " + message;
    }

    /// <summary>
    /// Status updates and the reconnect decision run together on the UI context. Dispose unhooks
    /// this handler, so closing the app does not trigger a reconnect.
    /// </summary>
    private void OnDisconnected(object? sender, string reason)
    {
        Post(() =>
        {
            ServerStatus = "服务端已断开";
            StatusText = reason;
            // 异常断连自动重连（最多 5 次，间隔逐次递增）；主动 Close 不触发这里
            if (_shouldReconnect && !_disposed)
            {
                _ = ReconnectLoopAsync();
            }
        });
    }

    private void SetBrowserStatus(string status)
    {
        Post(() => BrowserStatus = status);
    }

    private void SetStatus(string status)
    {
        Post(() => StatusText = status);
    }

    /// <summary>
    /// With no captured context, the action runs synchronously on the caller's thread. Otherwise it
    /// is queued with `Post`, so even a call made on the UI thread runs later, not inline.
    /// </summary>
    private void Post(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }
        _uiContext.Post(_ => action(), null);
    }

    /// <summary>
    /// The order matters. Flags are set and connection events unhooked first. Waiting for
    /// `_connectLock` lets any in-flight connect or reconnect attempt finish before the connection
    /// is disposed. The pending approval is expired so its awaiting task is not left waiting, and
    /// the local library is disposed last, after the views that use it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // 先停止自动重连并注销事件，避免断开连接的退出过程被后台重连唤醒或把状态改回"已断开"
        _shouldReconnect = false;
        _connection.EnvelopeReceived -= OnEnvelopeReceived;
        _connection.Disconnected -= OnDisconnected;
        await _connectLock.WaitAsync();
        try
        {
            await _connection.DisposeAsync();
        }
        finally
        {
            _connectLock.Release();
        }
        if (_browserProvider is ExtensionBrowserProvider ext)
        {
            ext.ConnectionChanged -= OnBrowserConnectionChanged;
        }
        await _browserProvider.DisposeAsync();
        _browserPlanner.Dispose();
        _browserTasks.Dispose();
        _voices.Dispose();
        _devices.Dispose();
        _billing.Dispose();
        _creative.Dispose();
        _callJobs.Dispose();
        _scripts.Dispose();
        _contacts.Dispose();
        _recorder.Dispose();
        PendingApproval?.Expire();
        Chat.Dispose();
        await Knowledge.DisposeAsync();
        await Media.DisposeAsync();
        await _localLibrary.DisposeAsync();
        // The token store is kept, so the next start restores the stored sign-in; Logout clears it.
    }

    /// <summary>
    /// Without an API key there is no embedding provider, and the library gets null. The model
    /// variable may be unset and is passed through as null.
    /// </summary>
    private static IEmbeddingProvider? CreateEmbeddingProvider()
    {
        var key = Environment.GetEnvironmentVariable("CALNOLIN_QWEN_API_KEY");
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }
        var model = Environment.GetEnvironmentVariable("CALNOLIN_QWEN_EMBEDDING_MODEL");
        return new QwenEmbeddingClient(key, model);
    }

    /// <summary>
    /// 选择浏览器操控后端（CALNOLIN_BROWSER_PROVIDER 可按需切换）。
    /// </summary>
    private static IBrowserProvider CreateBrowserProvider()
    {
        // The pair token and port feed both the probe and the extension factory, so both reach the
        // same bridge.
        var pairToken = Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_PAIR_TOKEN");
        var port = ExtensionBrowserProvider.DefaultPort;
        return BrowserProviderSelector.Create(
            Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_PROVIDER"),
            new BrowserProviderOptions
            {
                PairToken = pairToken,
                ExtensionReachable = () =>
                    Task.Run(() => ExtensionBrowserProvider.ProbeConnectedAsync(port, pairToken, TimeSpan.FromMilliseconds(1200))).GetAwaiter().GetResult(),
                CdpAvailable = BrowserProviderSelector.FindBrowserExecutable() is not null,
                WorkBuddyAvailable = File.Exists(BrowserMcpClient.DefaultPath),
                CreateExtension = () => new ExtensionBrowserProvider(port, pairToken, ExtensionBrowserProvider.DefaultMaxUploadBytes),
            });
    }

    /// <summary>
    /// Most callers pass the name with `nameof`, because they raise notices for properties other
    /// than the caller.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Equal values, as judged by the default comparer, cause neither a write nor a notification.
    /// The property name comes from the calling setter.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
