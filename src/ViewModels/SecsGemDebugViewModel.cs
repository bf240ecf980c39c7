/*
 * Backs a WPF debug panel for SECS/GEM. It builds pickers from stored settings and session
 * contexts, turns form fields into SECS message sends for the main session or a chosen RFID
 * session, and shows replies, status text and runtime state. Most commands call private async
 * methods that funnel into ExecuteAsync, which sets IsBusy, turns any exception into StatusMessage
 * and ends with RefreshSessionState. Diagnostic events from the sessions found at construction are
 * marshalled to the UI dispatcher and appended to capped log lists, which are then filtered by the
 * chosen log connection. RefreshSessionState and RaiseCommandStates are the shared sinks that
 * re-announce derived properties and command states after a change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Plugin.Automation.SecsGem.Services;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Gem.Standards;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Automation.SecsGem.ViewModels;

/// <summary>
/// View model for the SECS/GEM debug panel. It drives the main session and the RFID sessions,
/// mirrors their diagnostics into capped log lists, and shows the GEM runtime state. Every
/// connect, disconnect and send runs through ExecuteAsync, so only one runs at a time as far as
/// the commands are concerned.
/// </summary>
public sealed class SecsGemDebugViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Cap per log list. TrimHistory drops the oldest entries once a list grows past it, and the
    /// filtered lists are copied from already-capped sources, so each of the five log collections
    /// holds at most this many entries.
    /// </summary>
    private const int MAX_HISTORY_ENTRIES = 500;
    /// <summary>
    /// The main session. IsConnected, the state texts, CanSend and the control mode all read from
    /// it, while RFID work goes through contexts looked up in _sessionManager by connection id.
    /// </summary>
    private readonly ISecsGemSession _session;
    private readonly ISecsGemSessionManager _sessionManager;
    private readonly SecsGemSettingsService _settingsService;
    private readonly ISecsGemMessageSender _messageSender;
    private readonly SecsGemRuntimeState _runtimeState;

    /// <summary>
    /// These four commands are kept in typed fields and raised directly in RaiseCommandStates; the
    /// others are reached through their ICommand properties by cast.
    /// </summary>
    private readonly RelayCommand _reloadSettingsCommand;
    private readonly RelayCommand _connectCommand;
    private readonly RelayCommand _disconnectCommand;
    private readonly RelayCommand _sendLinktestCommand;

    /// <summary>
    /// Snapshot of the stored options. Only ReloadSettings replaces it, and the Host, Port, mode
    /// and timeout texts all read from it.
    /// </summary>
    private SecsGemOptions _options;
    private bool _isBusy;
    private SecsGemEventDefOptionViewModel? _selectedEventDef;
    private SecsGemAlarmDefOptionViewModel? _selectedAlarmDef;
    private SecsGemStandardMessageOptionViewModel? _selectedStandardMessage;
    private SecsGemConnectionOptionViewModel? _selectedConnection;
    private SecsGemLogConnectionFilterViewModel? _selectedLogConnectionFilter;
    private SecsGemRfidConnectionOptionViewModel? _selectedRfidConnection;
    private string _lastTerminalMessage = "—";
    private uint _eventDataId = 1;
    private uint _collectionEventId = 3000;
    private uint _reportId = 6000;
    private string _reportVariablesText = "A:READY";
    private bool _eventWaitAck = true;
    private bool _alarmSet = true;
    private bool _alarmWaitAck = true;
    private uint _alarmId = 4000;
    private string _lastAckMessage = "—";
    private string _alarmText = "Alarm text";
    private byte _sendTerminalId = 1;
    private string _sendTerminalText = "Hello Host";
    private bool _sendTerminalWaitBit;
    /// <summary>
    /// True while SelectedStandardMessage copies a catalog entry into ManualStream and
    /// ManualFunction, so SyncSelectedStandardMessage does not re-pick the selection from a
    /// half-updated stream/function pair.
    /// </summary>
    private bool _applyingStandardMessage;
    /// <summary>
    /// Stream and function start at 1 so the constructor can preselect the catalog entry whose
    /// stream and function are both 1, if the catalog has one.
    /// </summary>
    private int _manualStream = 1;
    private int _manualFunction = 1;
    private bool _manualWaitBit = true;
    private string _manualBodyText = string.Empty;
    private string _carrierObjectSpec = "CARRIER:1";
    private string _carrierLoadPortId = "LP1";
    private string _carrierId = "CARRIER-001";
    private string _carrierSlotMap = "10101010";
    private bool _carrierWaitBit = true;
    private string _rfidTargetId = "00";
    private string _rfidMaterialId = "0123456789ABCDEF";
    private string _rfidSsack = "NO";
    private string _rfidMessageName = "AutoReadData";
    private bool _rfidWaitBit = true;
    private string _statusMessage = Loc.T("SecsGem.Debug.StatusReady", "准备就绪");

    public SecsGemDebugViewModel(
        ISecsGemSession session,
        ISecsGemSessionManager sessionManager,
        SecsGemSettingsService settingsService,
        ISecsGemMessageSender messageSender,
        SecsGemRuntimeState runtimeState)
    {
        _session = session;
        _sessionManager = sessionManager;
        _settingsService = settingsService;
        _messageSender = messageSender;
        _runtimeState = runtimeState;
        _options = settingsService.LoadOptions();
        DebugEntries = new ObservableCollection<SecsGemDebugEntryViewModel>();
        HsmsEntries = new ObservableCollection<SecsGemDebugEntryViewModel>();
        SecsMessageEntries = new ObservableCollection<SecsGemDebugEntryViewModel>();
        FilteredHsmsEntries = new ObservableCollection<SecsGemDebugEntryViewModel>();
        FilteredSecsMessageEntries = new ObservableCollection<SecsGemDebugEntryViewModel>();
        LogConnectionFilters = new ObservableCollection<SecsGemLogConnectionFilterViewModel>();
        EventDefinitions = new ObservableCollection<SecsGemEventDefOptionViewModel>();
        AlarmDefinitions = new ObservableCollection<SecsGemAlarmDefOptionViewModel>();
        ConnectionOptions = new ObservableCollection<SecsGemConnectionOptionViewModel>();
        RfidConnections = new ObservableCollection<SecsGemRfidConnectionOptionViewModel>();
        // The standard-message list is filled from the catalog before the preselection below,
        // because the SelectedStandardMessage setter and SyncSelectedStandardMessage both search
        // this list.
        StandardMessages = new ObservableCollection<SecsGemStandardMessageOptionViewModel>(
            GemMessageCatalog.All.Select(static definition => new SecsGemStandardMessageOptionViewModel(definition)));
        // Assigning through the setter copies stream, function, wait bit and template body from
        // the match. With no match the setter receives null, SetProperty reports no change, and
        // the manual fields keep their defaults.
        SelectedStandardMessage = StandardMessages.FirstOrDefault(message => message.Stream == _manualStream && message.Function == _manualFunction);

        // Commands are built before LoadDefOptions and RefreshSessionState run, because the
        // selection setters those methods trigger call RaiseCommandStates, which dereferences the
        // command fields.
        _reloadSettingsCommand = new RelayCommand(_ => ReloadSettings(), _ => !IsBusy);
        // Connect is enabled only while idle and the main session reports not connected;
        // Disconnect is the mirror image and needs a connected session.
        _connectCommand = new RelayCommand(async _ => await ConnectAsync(), _ => !IsBusy && !_session.IsConnected);
        _disconnectCommand = new RelayCommand(async _ => await DisconnectAsync(), _ => !IsBusy && _session.IsConnected);
        _sendLinktestCommand = new RelayCommand(async _ => await SendLinktestAsync(), _ => CanSend);
        // The RFID connect, disconnect and linktest commands only need an RFID entry selected. The
        // RFID data commands below use CanSendRfid, which also requires the selected RFID session
        // to be Selected.
        ConnectRfidCommand = new RelayCommand(async _ => await ConnectRfidAsync(), _ => !IsBusy && SelectedRfidConnection is not null);
        DisconnectRfidCommand = new RelayCommand(async _ => await DisconnectRfidAsync(), _ => !IsBusy && SelectedRfidConnection is not null);
        SendRfidLinktestCommand = new RelayCommand(async _ => await SendRfidLinktestAsync(), _ => !IsBusy && SelectedRfidConnection is not null);
        // Empties the unfiltered and filtered lists together, so the filtered views do not keep
        // entries whose source lists are gone.
        ClearCommand = new RelayCommand(_ =>
        {
            DebugEntries.Clear();
            HsmsEntries.Clear();
            SecsMessageEntries.Clear();
            FilteredHsmsEntries.Clear();
            FilteredSecsMessageEntries.Clear();
        }, null);
        SetOfflineCommand = new RelayCommand(_ => SetControlMode(GemControlMode.Offline), _ => !IsBusy);
        SetOnlineLocalCommand = new RelayCommand(_ => SetControlMode(GemControlMode.OnlineLocal), _ => !IsBusy);
        SetOnlineRemoteCommand = new RelayCommand(_ => SetControlMode(GemControlMode.OnlineRemote), _ => !IsBusy);
        SendEventReportCommand = new RelayCommand(async _ => await SendEventReportAsync(), _ => CanSendEvent);
        SendAlarmCommand = new RelayCommand(async _ => await SendAlarmAsync(), _ => CanSendAlarm);
        SendTerminalMessageCommand = new RelayCommand(async _ => await SendTerminalMessageAsync(), _ => CanSend);
        SendManualMessageCommand = new RelayCommand(async _ => await SendManualMessageAsync(), _ => CanSend);
        SendCarrierReadCommand = new RelayCommand(async _ => await SendCarrierReadAsync(), _ => CanSendRfid);
        QueryCarrierAttributesCommand = new RelayCommand(async _ => await QueryCarrierAttributesAsync(), _ => CanSendRfid);
        ClearCarrierCommand = new RelayCommand(async _ => await ClearCarrierAsync(), _ => CanSendRfid);
        ReadRfidMaterialCommand = new RelayCommand(async _ => await ReadRfidMaterialAsync(), _ => CanSendRfid);
        WriteRfidMaterialCommand = new RelayCommand(async _ => await WriteRfidMaterialAsync(), _ => CanSendRfid);
        SendRfidAutoReadEventCommand = new RelayCommand(async _ => await SendRfidAutoReadEventAsync(), _ => CanSendRfid);
        SendRfidRedButtonEventCommand = new RelayCommand(async _ => await SendRfidRedButtonEventAsync(), _ => CanSendRfid);

        ReloadSettingsCommand = _reloadSettingsCommand;
        ConnectCommand = _connectCommand;
        DisconnectCommand = _disconnectCommand;
        SendLinktestCommand = _sendLinktestCommand;
        LoadDefOptions();

        // Each session the manager knows now feeds OnDiagnosticReceived. Dispose detaches the
        // handler from the sessions GetSessions returns at that later time.
        foreach (ISecsGemSessionContext context in _sessionManager.GetSessions())
            context.Session.DiagnosticReceived += OnDiagnosticReceived;

        // Announces every state-derived property once, so bindings start from the current session
        // state.
        RefreshSessionState();
    }

    public ObservableCollection<SecsGemDebugEntryViewModel> DebugEntries { get; }
    public ObservableCollection<SecsGemDebugEntryViewModel> HsmsEntries { get; }
    public ObservableCollection<SecsGemDebugEntryViewModel> SecsMessageEntries { get; }
    public ObservableCollection<SecsGemDebugEntryViewModel> FilteredHsmsEntries { get; }
    public ObservableCollection<SecsGemDebugEntryViewModel> FilteredSecsMessageEntries { get; }
    public ObservableCollection<SecsGemLogConnectionFilterViewModel> LogConnectionFilters { get; }
    public ObservableCollection<SecsGemEventDefOptionViewModel> EventDefinitions { get; }
    public ObservableCollection<SecsGemAlarmDefOptionViewModel> AlarmDefinitions { get; }
    public ObservableCollection<SecsGemConnectionOptionViewModel> ConnectionOptions { get; }
    public ObservableCollection<SecsGemRfidConnectionOptionViewModel> RfidConnections { get; }
    public IReadOnlyList<SecsGemRfidProtocolOptionViewModel> RfidProtocols { get; } = SecsGemRfidProtocolOptionViewModel.All;
    public ObservableCollection<SecsGemStandardMessageOptionViewModel> StandardMessages { get; }
    public IReadOnlyList<GemStandardDef> StandardDataNames => GemStandard.DataNames;
    public IReadOnlyList<GemStandardDef> StandardAcknowledgements => GemStandard.Acknowledgements;

    public ICommand ReloadSettingsCommand { get; }

    public ICommand ConnectCommand { get; }

    public ICommand DisconnectCommand { get; }

    public ICommand ClearCommand { get; }

    public ICommand SetOfflineCommand { get; }

    public ICommand SetOnlineLocalCommand { get; }

    public ICommand SetOnlineRemoteCommand { get; }

    public ICommand SendLinktestCommand { get; }

    public ICommand ConnectRfidCommand { get; }

    public ICommand DisconnectRfidCommand { get; }

    public ICommand SendRfidLinktestCommand { get; }

    public ICommand SendEventReportCommand { get; }

    public ICommand SendAlarmCommand { get; }

    public ICommand SendTerminalMessageCommand { get; }

    public ICommand SendManualMessageCommand { get; }

    public ICommand SendCarrierReadCommand { get; }

    public ICommand QueryCarrierAttributesCommand { get; }

    public ICommand ClearCarrierCommand { get; }

    public ICommand ReadRfidMaterialCommand { get; }

    public ICommand WriteRfidMaterialCommand { get; }

    public ICommand SendRfidAutoReadEventCommand { get; }

    public ICommand SendRfidRedButtonEventCommand { get; }

    /// <summary>
    /// Busy flag, set only by ExecuteAsync. On a real change the setter re-announces the properties
    /// derived from it and re-queries the commands, whose CanExecute predicates nearly all test
    /// IsBusy. The flag only gates commands; a direct call of a private method is not blocked by
    /// it.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsConnecting));
                OnPropertyChanged(nameof(CanSend));
                OnPropertyChanged(nameof(CanSendEvent));
                OnPropertyChanged(nameof(CanSendAlarm));
                RaiseCommandStates();
            }
        }
    }

    public bool IsConnected => _session.IsConnected;

    /// <summary>
    /// True during any ExecuteAsync run, not only during an HSMS connect, so a send in progress
    /// also shows as connecting.
    /// </summary>
    public bool IsConnecting => IsBusy || _session.State is HsmsConnectionState.Connecting or HsmsConnectionState.Disconnecting;

    /// <summary>
    /// The text follows IsActive: active shows the connect wording, passive the listening wording,
    /// and ConnectButtonText below follows the same flag.
    /// </summary>
    public string ModeText => _options.IsActive
        ? Loc.T("SecsGem.Debug.ModeActive", "Active 主动连接")
        : Loc.T("SecsGem.Debug.ModePassive", "Passive 本机监听");

    public string ConnectButtonText => _options.IsActive
        ? Loc.T("SecsGem.Debug.BtnConnect", "连接")
        : Loc.T("SecsGem.Debug.BtnStartListen", "开始监听");

    public string Host => _options.Host;

    public int Port => _options.Port;

    public ushort DeviceId => _options.DeviceId;

    /// <summary>
    /// Seconds are shown with up to three decimals: a 2.5 s timeout reads 2.5 plus the seconds
    /// suffix, and a 10 s timeout reads 10.
    /// </summary>
    public string ConnectTimeoutText => $"{_options.ConnectTimeout.TotalSeconds:0.###} {Loc.T("SecsGem.Debug.SecondsSuffix", "秒")}";

    /// <summary>
    /// Any control mode other than the two online ones, Offline included, shows the offline text.
    /// </summary>
    public string ControlModeText => _session.ControlMode switch
    {
        GemControlMode.OnlineLocal => Loc.T("SecsGem.Debug.OnlineLocal", "在线本地"),
        GemControlMode.OnlineRemote => Loc.T("SecsGem.Debug.OnlineRemote", "在线远程"),
        _ => Loc.T("SecsGem.Debug.Offline", "离线")
    };

    public bool IsOffline => _session.ControlMode == GemControlMode.Offline;

    public bool IsOnlineLocal => _session.ControlMode == GemControlMode.OnlineLocal;

    public bool IsOnlineRemote => _session.ControlMode == GemControlMode.OnlineRemote;

    public string InitialControlModeText => _options.InitialControlMode switch
    {
        GemControlMode.OnlineLocal => Loc.T("SecsGem.Debug.OnlineLocal", "在线本地"),
        GemControlMode.OnlineRemote => Loc.T("SecsGem.Debug.OnlineRemote", "在线远程"),
        _ => Loc.T("SecsGem.Debug.Offline", "离线")
    };

    public string StateText => _session.State.ToString();

    public string ConnectionStateText => FormatConnectionState(_session.State);

    public bool IsSelected => _session.State == HsmsConnectionState.Selected;

    public bool IsTcpConnected => _session.State == HsmsConnectionState.TcpConnected;

    public bool IsDisconnected => _session.State == HsmsConnectionState.NotConnected;

    /// <summary>
    /// Null, empty or whitespace endpoints and hints from the session show as a dash.
    /// </summary>
    public string LocalEndpoint => string.IsNullOrWhiteSpace(_session.LocalEndpoint) ? "—" : _session.LocalEndpoint!;

    public string LocalAddressHint => string.IsNullOrWhiteSpace(_session.LocalAddressHint) ? "—" : _session.LocalAddressHint!;

    public string RemoteEndpoint => string.IsNullOrWhiteSpace(_session.RemoteEndpoint) ? "—" : _session.RemoteEndpoint!;

    public string LastTerminalMessage
    {
        get => _lastTerminalMessage;
        private set => SetProperty(ref _lastTerminalMessage, value);
    }

    /// <summary>
    /// Choosing an RFID-purpose connection also moves SelectedRfidConnection to the RFID entry with
    /// the same id, compared ignoring case, or to null if none matches; choosing an EAP connection
    /// leaves the RFID selection as it was. Every text derived from the selection is then
    /// re-announced, the filtered logs rebuilt and command states re-queried.
    /// </summary>
    public SecsGemConnectionOptionViewModel? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            if (SetProperty(ref _selectedConnection, value))
            {
                if (value?.Purpose == SecsGemConnectionPurpose.Rfid)
                    SelectedRfidConnection = RfidConnections.FirstOrDefault(connection => string.Equals(connection.ConnectionId, value.ConnectionId, StringComparison.OrdinalIgnoreCase));
                OnPropertyChanged(nameof(IsSelectedConnectionEap));
                OnPropertyChanged(nameof(IsSelectedConnectionRfid));
                OnPropertyChanged(nameof(IsSelectedConnectionSelected));
                OnPropertyChanged(nameof(IsSelectedConnectionTcpConnected));
                OnPropertyChanged(nameof(IsSelectedConnectionConnecting));
                OnPropertyChanged(nameof(IsSelectedConnectionDisconnected));
                OnPropertyChanged(nameof(SelectedConnectionStateText));
                OnPropertyChanged(nameof(SelectedConnectionModeText));
                OnPropertyChanged(nameof(SelectedConnectionLocalEndpoint));
                OnPropertyChanged(nameof(SelectedConnectionRemoteEndpoint));
                OnPropertyChanged(nameof(SelectedConnectionProtocolText));
                RefreshFilteredLogs();
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Changing the log filter rebuilds both filtered lists from the full HSMS and SECS lists, so
    /// entries hidden earlier reappear once they match.
    /// </summary>
    public SecsGemLogConnectionFilterViewModel? SelectedLogConnectionFilter
    {
        get => _selectedLogConnectionFilter;
        set
        {
            if (SetProperty(ref _selectedLogConnectionFilter, value))
            {
                OnPropertyChanged(nameof(LogConnectionFilterText));
                RefreshFilteredLogs();
            }
        }
    }

    /// <summary>
    /// Shows the All text when no filter is selected.
    /// </summary>
    public string LogConnectionFilterText => SelectedLogConnectionFilter?.DisplayName ?? Loc.T("SecsGem.Common.All", "全部");

    public bool IsSelectedConnectionEap => SelectedConnection?.Purpose == SecsGemConnectionPurpose.Eap;

    public bool IsSelectedConnectionRfid => SelectedConnection?.Purpose == SecsGemConnectionPurpose.Rfid;

    public bool IsSelectedConnectionSelected => SelectedConnection?.Session.State == HsmsConnectionState.Selected;

    public bool IsSelectedConnectionTcpConnected => SelectedConnection?.Session.State == HsmsConnectionState.TcpConnected;

    public bool IsSelectedConnectionConnecting => SelectedConnection?.Session.State is HsmsConnectionState.Connecting or HsmsConnectionState.Disconnecting;

    /// <summary>
    /// A missing selection counts as disconnected, while the other selected-connection state flags
    /// are false when nothing is selected.
    /// </summary>
    public bool IsSelectedConnectionDisconnected => SelectedConnection is null || SelectedConnection.Session.State == HsmsConnectionState.NotConnected;

    public string SelectedConnectionStateText => SelectedConnection is null
        ? Loc.T("SecsGem.Debug.NotSelected", "未选择")
        : FormatConnectionState(SelectedConnection.Session.State);

    /// <summary>
    /// Only an EAP connection shows the main session's control mode; an RFID connection and no
    /// selection both show the RFID debug text.
    /// </summary>
    public string SelectedConnectionModeText => IsSelectedConnectionEap
        ? ControlModeText
        : Loc.T("SecsGem.Debug.RfidDebug", "RFID 调试");

    /// <summary>
    /// Unlike LocalEndpoint, only a null endpoint falls back to the dash here; an empty string is
    /// shown as it is.
    /// </summary>
    public string SelectedConnectionLocalEndpoint => SelectedConnection?.Session.LocalEndpoint ?? "—";

    public string SelectedConnectionRemoteEndpoint => SelectedConnection?.Session.RemoteEndpoint ?? "—";

    /// <summary>
    /// RFID selections show the protocol name; anything else shows the main session's
    /// active/passive mode text.
    /// </summary>
    public string SelectedConnectionProtocolText => IsSelectedConnectionRfid
        ? SelectedRfidProtocol.ToString()
        : ModeText;

    public SecsGemRfidConnectionOptionViewModel? SelectedRfidConnection
    {
        get => _selectedRfidConnection;
        set
        {
            if (SetProperty(ref _selectedRfidConnection, value))
            {
                OnPropertyChanged(nameof(SelectedRfidProtocol));
                OnPropertyChanged(nameof(RfidConnectionText));
                OnPropertyChanged(nameof(SelectedConnectionProtocolText));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Reads the protocol held by the selected RFID entry and defaults to Vco when none is
    /// selected. Writing does not change the entry; SetRfidProtocol persists the choice to settings
    /// instead.
    /// </summary>
    public RfidProtocolKind SelectedRfidProtocol
    {
        get => SelectedRfidConnection?.RfidProtocol ?? RfidProtocolKind.Vco;
        set => SetRfidProtocol(value);
    }

    public string RfidConnectionText => SelectedRfidConnection is null
        ? Loc.T("SecsGem.Debug.NoRfidSelected", "未选择 RFID 连接")
        : SelectedRfidConnection.ConnectionId + " / " + SelectedRfidConnection.Endpoint;

    public string RfidConnectionStateText
    {
        get
        {
            if (!TryGetSelectedRfidSession(out ISecsGemSessionContext context))
                return Loc.T("SecsGem.Debug.NotSelected", "未选择");
            return FormatConnectionState(context.Session.State);
        }
    }

    /// <summary>
    /// The runtime-state texts show a dash when their leading value is blank. Otherwise the parts
    /// are joined with slashes, and each blank part is also shown as a dash.
    /// </summary>
    public string LoadedProcessProgramText => FormatText(_runtimeState.LoadedProcessProgramId);

    public string CarrierStateText =>
        string.IsNullOrWhiteSpace(_runtimeState.CarrierId)
            ? "—"
            : $"{_runtimeState.CarrierId} / {FormatText(_runtimeState.CarrierState)} / LP={FormatText(_runtimeState.LoadPortId)}";

    public string LoadPortStateText =>
        string.IsNullOrWhiteSpace(_runtimeState.LoadPortId)
            ? "—"
            : $"{_runtimeState.LoadPortId} / {FormatText(_runtimeState.LoadPortState)} / Slot={FormatText(_runtimeState.CarrierSlotMap)}";

    public string CarrierActionText =>
        string.IsNullOrWhiteSpace(_runtimeState.LastCarrierAction)
            ? "—"
            : $"{_runtimeState.LastCarrierAction} / {FormatText(_runtimeState.CarrierActionState)} / {FormatTime(_runtimeState.LastCarrierActionTime)}";

    public string MaterialTrackingText =>
        string.IsNullOrWhiteSpace(_runtimeState.MaterialId)
            ? "—"
            : $"{_runtimeState.MaterialId} / {FormatText(_runtimeState.MaterialState)} / {FormatText(_runtimeState.MaterialLocation)} / {FormatText(_runtimeState.LastMaterialTrackingSource)} / {FormatTime(_runtimeState.LastMaterialTrackingTime)}";

    /// <summary>
    /// RFID sends depend only on the selected RFID session being Selected, independent of the main
    /// session's state.
    /// </summary>
    public bool CanSendRfid => !IsBusy
        && TryGetSelectedRfidSession(out ISecsGemSessionContext context)
        && context.Session.State == HsmsConnectionState.Selected;

    /// <summary>
    /// Data messages on the main session need the HSMS Selected state; TcpConnected alone is not
    /// enough.
    /// </summary>
    public bool CanSend => !IsBusy && _session.State == HsmsConnectionState.Selected;

    public bool CanSendEvent => CanSend;

    public bool CanSendAlarm => CanSend;

    /// <summary>
    /// Picking an event definition copies its ids and report variables into the editable event
    /// fields, overwriting whatever was typed there.
    /// </summary>
    public SecsGemEventDefOptionViewModel? SelectedEventDef
    {
        get => _selectedEventDef;
        set
        {
            if (SetProperty(ref _selectedEventDef, value))
            {
                ApplySelectedEventDef();
                RaiseCommandStates();
            }
        }
    }

    /// <summary>
    /// Picking an alarm definition overwrites AlId and AlarmText with its values; picking null
    /// leaves the fields untouched.
    /// </summary>
    public SecsGemAlarmDefOptionViewModel? SelectedAlarmDef
    {
        get => _selectedAlarmDef;
        set
        {
            if (SetProperty(ref _selectedAlarmDef, value))
            {
                ApplySelectedAlarmDef();
                RaiseCommandStates();
            }
        }
    }

    public uint EventDataId
    {
        get => _eventDataId;
        set => SetProperty(ref _eventDataId, value);
    }

    public uint CeId
    {
        get => _collectionEventId;
        set => SetProperty(ref _collectionEventId, value);
    }

    public uint RptId
    {
        get => _reportId;
        set => SetProperty(ref _reportId, value);
    }

    public string ReportVariablesText
    {
        get => _reportVariablesText;
        set => SetProperty(ref _reportVariablesText, value);
    }

    public bool EventWaitAck
    {
        get => _eventWaitAck;
        set => SetProperty(ref _eventWaitAck, value);
    }

    public bool AlarmWaitAck
    {
        get => _alarmWaitAck;
        set => SetProperty(ref _alarmWaitAck, value);
    }

    public string LastAckMessage
    {
        get => _lastAckMessage;
        private set => SetProperty(ref _lastAckMessage, value);
    }

    public bool AlarmSet
    {
        get => _alarmSet;
        set => SetProperty(ref _alarmSet, value);
    }

    public uint AlId
    {
        get => _alarmId;
        set => SetProperty(ref _alarmId, value);
    }

    public string AlarmText
    {
        get => _alarmText;
        set => SetProperty(ref _alarmText, value);
    }

    /// <summary>
    /// The terminal id is a byte, so it ranges from 0 to 255.
    /// </summary>
    public byte SendTerminalId
    {
        get => _sendTerminalId;
        set => SetProperty(ref _sendTerminalId, value);
    }

    public string SendTerminalText
    {
        get => _sendTerminalText;
        set => SetProperty(ref _sendTerminalText, value);
    }

    public bool SendTerminalWaitBit
    {
        get => _sendTerminalWaitBit;
        set => SetProperty(ref _sendTerminalWaitBit, value);
    }

    /// <summary>
    /// Selecting a catalog entry fills ManualStream and ManualFunction, sets ManualWaitBit for
    /// primary messages and applies its body template. Selecting null only clears the selection and
    /// leaves the manual fields alone. The flag is reset in finally, so a throwing step cannot
    /// leave SyncSelectedStandardMessage disabled.
    /// </summary>
    public SecsGemStandardMessageOptionViewModel? SelectedStandardMessage
    {
        get => _selectedStandardMessage;
        set
        {
            if (SetProperty(ref _selectedStandardMessage, value) && value is not null)
            {
                // Without this guard, setting ManualStream first would run
                // SyncSelectedStandardMessage against the old function. Going from S1F3 to S14F5,
                // it would look up S14F3 and overwrite the selection with that entry or null.
                _applyingStandardMessage = true;
                try
                {
                    ManualStream = value.Stream;
                    ManualFunction = value.Function;
                    ManualWaitBit = value.IsPrimary;
                    ApplyStandardMessageTemplate(value);
                }
                finally
                {
                    _applyingStandardMessage = false;
                }
            }
        }
    }

    /// <summary>
    /// Typing a stream or function re-matches the catalog selection without applying a template or
    /// touching the wait bit.
    /// </summary>
    public int ManualStream
    {
        get => _manualStream;
        set
        {
            if (SetProperty(ref _manualStream, value))
            {
                SyncSelectedStandardMessage();
            }
        }
    }

    public int ManualFunction
    {
        get => _manualFunction;
        set
        {
            if (SetProperty(ref _manualFunction, value))
            {
                SyncSelectedStandardMessage();
            }
        }
    }

    public bool ManualWaitBit
    {
        get => _manualWaitBit;
        set => SetProperty(ref _manualWaitBit, value);
    }

    public string ManualBodyText
    {
        get => _manualBodyText;
        set => SetProperty(ref _manualBodyText, value);
    }

    public string CarrierObjectSpec
    {
        get => _carrierObjectSpec;
        set => SetProperty(ref _carrierObjectSpec, value);
    }

    public string CarrierLoadPortId
    {
        get => _carrierLoadPortId;
        set => SetProperty(ref _carrierLoadPortId, value);
    }

    public string CarrierId
    {
        get => _carrierId;
        set => SetProperty(ref _carrierId, value);
    }

    public string CarrierSlotMap
    {
        get => _carrierSlotMap;
        set => SetProperty(ref _carrierSlotMap, value);
    }

    public bool CarrierWaitBit
    {
        get => _carrierWaitBit;
        set => SetProperty(ref _carrierWaitBit, value);
    }

    public string RfidTargetId
    {
        get => _rfidTargetId;
        set => SetProperty(ref _rfidTargetId, value);
    }

    public string RfidMaterialId
    {
        get => _rfidMaterialId;
        set => SetProperty(ref _rfidMaterialId, value);
    }

    public string RfidSsack
    {
        get => _rfidSsack;
        set => SetProperty(ref _rfidSsack, value);
    }

    public string RfidMessageName
    {
        get => _rfidMessageName;
        set => SetProperty(ref _rfidMessageName, value);
    }

    public bool RfidWaitBit
    {
        get => _rfidWaitBit;
        set => SetProperty(ref _rfidWaitBit, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Unsubscribes from the sessions the manager returns now. Until this runs, each subscribed
    /// session keeps this view model reachable through its handler delegate.
    /// </summary>
    public void Dispose()
    {
        foreach (ISecsGemSessionContext context in _sessionManager.GetSessions())
            context.Session.DiagnosticReceived -= OnDiagnosticReceived;
    }

    /// <summary>
    /// Re-reads the options, rebuilds every picker with selections restored by id where possible,
    /// and re-announces every option-derived text. It runs outside ExecuteAsync, so it neither sets
    /// IsBusy nor catches exceptions itself.
    /// </summary>
    public void ReloadSettings()
    {
        _options = _settingsService.LoadOptions();
        LoadDefOptions();
        StatusMessage = Loc.T("SecsGem.Debug.StatusReloaded", "已重新加载 SECS/GEM 配置。");
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(ConnectButtonText));
        OnPropertyChanged(nameof(Host));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(DeviceId));
        OnPropertyChanged(nameof(ConnectTimeoutText));
        OnPropertyChanged(nameof(InitialControlModeText));
        RefreshSessionState();
        OnPropertyChanged(nameof(RfidConnectionText));
        OnPropertyChanged(nameof(RfidConnectionStateText));
        OnPropertyChanged(nameof(SelectedRfidProtocol));
        OnPropertyChanged(nameof(SelectedConnectionProtocolText));
        OnPropertyChanged(nameof(SelectedConnectionStateText));
    }

    /// <summary>
    /// Changes the main session's control mode directly and synchronously, outside ExecuteAsync,
    /// then refreshes the mode flags and texts.
    /// </summary>
    private void SetControlMode(GemControlMode mode)
    {
        _session.SetControlMode(mode);
        RefreshSessionState();
    }

    /// <summary>
    /// The reload runs on the calling thread, because an async lambda executes synchronously up to
    /// its first await, so the pickers are rebuilt on the UI thread before the connect starts. The
    /// success text is an argument, so it is picked from _options before that reload, while the
    /// in-progress text is picked after it.
    /// </summary>
    private async Task ConnectAsync()
    {
        await ExecuteAsync(async () =>
        {
            ReloadSettings();
            StatusMessage = _options.IsActive
                ? Loc.T("SecsGem.Debug.StatusConnectingHsms", "正在连接 HSMS...")
                : Loc.T("SecsGem.Debug.StatusStartingPassive", "正在启动 Passive 监听...");
            await _session.ConnectAsync().ConfigureAwait(false);
        }, _options.IsActive
            ? Loc.T("SecsGem.Debug.StatusHsmsConnected", "HSMS 已连接。")
            : Loc.T("SecsGem.Debug.StatusPassiveStarted", "Passive 监听已启动。"));
    }

    private async Task DisconnectAsync()
    {
        await ExecuteAsync(async () =>
        {
            StatusMessage = Loc.T("SecsGem.Debug.StatusDisconnectingHsms", "正在断开 HSMS...");
            await _session.DisconnectAsync().ConfigureAwait(false);
        }, Loc.T("SecsGem.Debug.StatusHsmsDisconnected", "HSMS 已断开。"));
    }

    /// <summary>
    /// The RFID connect, disconnect and linktest helpers look the session up again inside the
    /// action; a missing selection throws, and ExecuteAsync turns that into a failure status. Their
    /// success texts use the display name captured when the helper is called.
    /// </summary>
    private async Task ConnectRfidAsync()
    {
        await ExecuteAsync(async () =>
        {
            if (!TryGetSelectedRfidSession(out ISecsGemSessionContext context))
                throw new InvalidOperationException("请先选择 RFID 连接。");
            StatusMessage = "正在连接 RFID：" + context.ConnectionId + "...";
            await context.Session.ConnectAsync().ConfigureAwait(false);
        }, "RFID 连接已启动：" + (SelectedRfidConnection?.DisplayName ?? string.Empty) + "。");
    }

    private async Task DisconnectRfidAsync()
    {
        await ExecuteAsync(async () =>
        {
            if (!TryGetSelectedRfidSession(out ISecsGemSessionContext context))
                throw new InvalidOperationException("请先选择 RFID 连接。");
            await context.Session.DisconnectAsync().ConfigureAwait(false);
        }, "RFID 连接已断开：" + (SelectedRfidConnection?.DisplayName ?? string.Empty) + "。");
    }

    private async Task SendRfidLinktestAsync()
    {
        await ExecuteAsync(async () =>
        {
            if (!TryGetSelectedRfidSession(out ISecsGemSessionContext context))
                throw new InvalidOperationException("请先选择 RFID 连接。");
            await context.Session.SendLinktestAsync().ConfigureAwait(false);
        }, "RFID Linktest 已发送：" + (SelectedRfidConnection?.DisplayName ?? string.Empty) + "。");
    }

    /// <summary>
    /// Runs one operation with IsBusy set, showing successMessage when it completes and the failure
    /// prefix plus the exception message otherwise, so no exception reaches the command. finally
    /// clears IsBusy and refreshes all state whether the action succeeded or failed.
    /// </summary>
    private async Task ExecuteAsync(Func<Task> action, string successMessage)
    {
        IsBusy = true;
        try
        {
            // With ConfigureAwait(false), the success message, the IsBusy reset and the refresh
            // may run off the UI thread; RefreshSessionState detects that and re-posts itself
            // through the dispatcher.
            await action().ConfigureAwait(false);
            StatusMessage = successMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "操作失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RefreshSessionState();
        }
    }

    /// <summary>
    /// Linktest uses the Func&lt;Task&gt; overload of ExecuteSendAsync, so LastAckMessage keeps its
    /// previous text.
    /// </summary>
    private async Task SendLinktestAsync()
    {
        await ExecuteSendAsync(() => _session.SendLinktestAsync(), "Linktest.req 已发送并收到 Linktest.rsp。");
    }

    /// <summary>
    /// With no definition ticked, one S6F11 is built from the editable fields. Otherwise each
    /// ticked definition is sent in list order with its own ids and with variables rebuilt from its
    /// report, all sharing EventWaitAck, and LastAckMessage reflects only the last reply. If a send
    /// throws, the loop stops there and the earlier events stay sent.
    /// </summary>
    private async Task SendEventReportAsync()
    {
        // The ticked definitions are copied into a list before any await, so the batch is fixed
        // when sending begins.
        List<SecsGemEventDefOptionViewModel> selectedDefinitions = EventDefinitions.Where(definition => definition.IsSelected).ToList();
        if (selectedDefinitions.Count == 0)
        {
            await ExecuteSendAsync(() => _messageSender.SendEventReportAsync(EventDataId, CeId, RptId, ReportVariablesText, EventWaitAck), $"S6F11 事件 {CeId} 已发送。");
            return;
        }

        await ExecuteSendAsync(async () =>
        {
            SecsMessage? lastReply = null;
            foreach (SecsGemEventDefOptionViewModel definition in selectedDefinitions)
            {
                string variablesText = BuildVariablesTextFromReport(definition.RptId, definition.VariablesText);
                lastReply = await _messageSender.SendEventReportAsync(definition.DataId, definition.CeId, definition.RptId, variablesText, EventWaitAck).ConfigureAwait(false);
            }
            return lastReply;
        }, $"S6F11 事件已发送 {selectedDefinitions.Count} 项。");
    }

    /// <summary>
    /// Alarms follow the same pattern, but the form's AlarmSet and AlarmWaitAck apply to every
    /// ticked definition, so one batch either sets or clears all of them.
    /// </summary>
    private async Task SendAlarmAsync()
    {
        List<SecsGemAlarmDefOptionViewModel> selectedDefinitions = AlarmDefinitions.Where(definition => definition.IsSelected).ToList();
        if (selectedDefinitions.Count == 0)
        {
            await ExecuteSendAsync(() => _messageSender.SendAlarmReportAsync(AlarmSet, AlId, AlarmText, AlarmWaitAck), $"S5F1 报警 {AlId} 已发送。");
            return;
        }

        await ExecuteSendAsync(async () =>
        {
            SecsMessage? lastReply = null;
            foreach (SecsGemAlarmDefOptionViewModel definition in selectedDefinitions)
                lastReply = await _messageSender.SendAlarmReportAsync(AlarmSet, definition.AlId, definition.AlarmText, AlarmWaitAck).ConfigureAwait(false);
            return lastReply;
        }, $"S5F1 报警已发送 {selectedDefinitions.Count} 项。");
    }

    private async Task SendTerminalMessageAsync()
    {
        await ExecuteSendAsync(() => _messageSender.SendTerminalMessageAsync(SendTerminalId, SendTerminalText, SendTerminalWaitBit), "S10F3 终端消息已发送。");
    }

    /// <summary>
    /// The carrier read goes out as S14F5 on the selected RFID connection, not on the main session,
    /// with the load port, carrier id and slot map as a three-item list.
    /// </summary>
    private async Task SendCarrierReadAsync()
    {
        await SendRfidManualMessageAsync(14, 5, CarrierWaitBit, BuildCarrierReadBody(), "S14F5 RFID 读码结果已发送到 RFID 连接：" + CarrierId + "。");
    }

    private async Task QueryCarrierAttributesAsync()
    {
        await SendRfidManualMessageAsync(14, 1, CarrierWaitBit, BuildCarrierAttributeQueryBody(), "S14F1 RFID 载具属性查询已发送到 RFID 连接：" + CarrierObjectSpec + "。");
    }

    /// <summary>
    /// The clear request body is an empty list.
    /// </summary>
    private async Task ClearCarrierAsync()
    {
        await SendRfidManualMessageAsync(14, 11, CarrierWaitBit, "L", "S14F11 RFID 载具状态清除请求已发送到 RFID 连接。");
    }

    /// <summary>
    /// For the Vco protocol, reading material reuses the S14F5 carrier read. Other protocols send
    /// S18F9 with the target id as a single item; target 00 gives the body A:00.
    /// </summary>
    private async Task ReadRfidMaterialAsync()
    {
        if (SelectedRfidProtocol == RfidProtocolKind.Vco)
        {
            await SendCarrierReadAsync();
            return;
        }
        await SendRfidManualMessageAsync(18, 9, RfidWaitBit, "A:" + RfidTargetId, "S18F9 道达 RFID 读 Material ID 请求已发送到 RFID 连接：TargetID=" + RfidTargetId + "。");
    }

    /// <summary>
    /// Vco maps a write to an S14F7 carrying the object spec; other protocols send S18F11 with the
    /// target and material ids.
    /// </summary>
    private async Task WriteRfidMaterialAsync()
    {
        if (SelectedRfidProtocol == RfidProtocolKind.Vco)
        {
            await SendRfidManualMessageAsync(14, 7, CarrierWaitBit, "A:" + CarrierObjectSpec, "S14F7 RFID 载具状态请求已发送到 RFID 连接：" + CarrierObjectSpec + "。");
            return;
        }
        await SendRfidManualMessageAsync(18, 11, RfidWaitBit, BuildRfidWriteBody(), "S18F11 道达 RFID 写 Material ID 请求已发送到 RFID 连接：" + RfidMaterialId + "。");
    }

    /// <summary>
    /// The S18 events are sent without the wait bit whatever RfidWaitBit says, so no reply is
    /// awaited and LastAckMessage shows the no-ACK text.
    /// </summary>
    private async Task SendRfidAutoReadEventAsync()
    {
        if (SelectedRfidProtocol == RfidProtocolKind.Vco)
        {
            await SendCarrierReadAsync();
            return;
        }
        await SendRfidManualMessageAsync(18, 71, false, BuildRfidEventBody(), "S18F71 道达 RFID 自动读码事件已发送到 RFID 连接：" + RfidMaterialId + "。");
    }

    private async Task SendRfidRedButtonEventAsync()
    {
        if (SelectedRfidProtocol == RfidProtocolKind.Vco)
        {
            await SendCarrierReadAsync();
            return;
        }
        await SendRfidManualMessageAsync(18, 75, false, BuildRfidEventBody(), "S18F75 道达 RFID 红灯事件已发送到 RFID 连接：" + RfidMaterialId + "。");
    }

    /// <summary>
    /// Persists a new protocol for the selected RFID connection through a settings edit. It reads
    /// the edit copy, replaces the connection whose id matches ignoring case with a record copy
    /// carrying the new protocol, and saves. If no id matches, the list is saved unchanged. Errors
    /// only reach StatusMessage.
    /// </summary>
    private void SetRfidProtocol(RfidProtocolKind protocol)
    {
        if (SelectedRfidConnection is null)
        {
            StatusMessage = Loc.T("SecsGem.Debug.StatusSelectRfidFirst", "请先选择 RFID 连接。");
            return;
        }

        string connectionId = SelectedRfidConnection.ConnectionId;
        try
        {
            var edit = _settingsService.BeginEdit();
            SecsGemOptions options = _settingsService.ReadEdit(edit);
            List<SecsGemConnectionOptions> connections = options.Connections
                .Select(connection => string.Equals(connection.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase)
                    ? connection with { RfidProtocol = protocol }
                    : connection)
                .ToList();
            _settingsService.Save(edit, options with { Connections = connections });
            StatusMessage = $"{connectionId} RFID 协议已保存为 {protocol}，重启软件后生效。";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        // Re-announced after success or failure, so a bound selector re-reads the getter, which
        // still returns the protocol held by the selected entry.
        OnPropertyChanged(nameof(SelectedRfidProtocol));
    }

    /// <summary>
    /// Sends on the selected RFID connection by id. It bypasses ExecuteSendAsync, so the main
    /// session need not be Selected. It checks in turn that an RFID entry is selected, that the
    /// manager knows its id and that its session is Selected, and each failure becomes the failure
    /// status through ExecuteAsync.
    /// </summary>
    private async Task SendRfidManualMessageAsync(byte stream, byte function, bool waitBit, string bodyText, string successMessage)
    {
        await ExecuteAsync(async () =>
        {
            if (SelectedRfidConnection is null)
                throw new InvalidOperationException("请先选择 RFID 连接。");
            if (!_sessionManager.TryGetSession(SelectedRfidConnection.ConnectionId, out ISecsGemSessionContext context))
                throw new InvalidOperationException("未找到 RFID 连接 " + SelectedRfidConnection.ConnectionId + "。");
            if (context.Session.State != HsmsConnectionState.Selected)
                throw new InvalidOperationException("RFID 连接 " + context.ConnectionId + " 尚未 Selected。");
            SecsMessage? reply = await _messageSender.SendManualMessageByConnectionAsync(context.ConnectionId, stream, function, waitBit, bodyText).ConfigureAwait(false);
            // The ack text is set inside the action, so it changes only when the send actually
            // returned.
            LastAckMessage = FormatAckMessage(reply);
        }, successMessage);
    }

    /// <summary>
    /// Keeps the catalog selection in step with typed stream and function values. It writes the
    /// backing field through SetProperty, bypassing the public setter so no template is applied;
    /// with no catalog match the selection becomes null. It is skipped while a catalog entry is
    /// being applied.
    /// </summary>
    private void SyncSelectedStandardMessage()
    {
        if (_applyingStandardMessage)
        {
            return;
        }

        SecsGemStandardMessageOptionViewModel? selected = StandardMessages.FirstOrDefault(message => message.Stream == ManualStream && message.Function == ManualFunction);
        SetProperty(ref _selectedStandardMessage, selected, nameof(SelectedStandardMessage));
    }

    /// <summary>
    /// Only the listed S14 and S18 codes have templates. Any other code keeps the current body
    /// text, so switching to a message without a template leaves the previous body in place.
    /// </summary>
    private void ApplyStandardMessageTemplate(SecsGemStandardMessageOptionViewModel message)
    {
        ManualBodyText = message.Code switch
        {
            "S14F1" => "L\n  A:CARRIER:1\n  L\n    A:ID\n    A:CARRIERID\n    A:SLOTMAP\n    A:READSTATE\n    A:READTIME",
            "S14F5" => "L\n  A:LP1\n  A:CARRIER-001\n  A:10101010",
            "S14F7" => "A:CARRIER:1",
            "S14F11" => "L",
            "S14F13" => "A:CARRIER",
            "S18F9" => "A:00",
            "S18F11" => "L\n  A:00\n  A:0123456789ABCDEF",
            "S18F71" => "L\n  A:00\n  A:NO\n  A:1\n  L\n    A:AutoReadData\n    A:0123456789ABCDEF",
            "S18F75" => "L\n  A:00\n  A:NO\n  A:1\n  L\n    A:AutoReadData\n    A:0123456789ABCDEF",
            _ => ManualBodyText
        };
    }

    /// <summary>
    /// Stream is limited to 0 to 127 because the SECS-II header puts the wait bit in the top bit of
    /// the stream byte; function must fit in one byte. Out-of-range input only sets the status, so
    /// stream 200 is rejected before any send, and valid values are then cast to bytes.
    /// </summary>
    private async Task SendManualMessageAsync()
    {
        if (ManualStream < 0 || ManualStream > 127 || ManualFunction < 0 || ManualFunction > byte.MaxValue)
        {
            StatusMessage = $"Stream 必须为 0~127，Function 必须为 0~{byte.MaxValue}。";
            return;
        }

        await ExecuteSendAsync(() => _messageSender.SendManualMessageAsync((byte)ManualStream, (byte)ManualFunction, ManualWaitBit, ManualBodyText), $"S{ManualStream}F{ManualFunction} 手动报文已发送。");
    }

    /// <summary>
    /// The Selected check is repeated here because a command enabled earlier may run after the
    /// session has left Selected. Such a call only sets the status and never reaches ExecuteAsync.
    /// </summary>
    private async Task ExecuteSendAsync(Func<Task> send, string successMessage)
    {
        if (!CanSend)
        {
            StatusMessage = Loc.T("SecsGem.Debug.StatusNotSelected", "HSMS 尚未 Selected，不能发送 SECS/GEM 数据消息。");
            return;
        }

        await ExecuteAsync(send, successMessage);
    }

    /// <summary>
    /// Overload for sends that return a reply. Async lambdas that return a SecsMessage resolve to
    /// it, and the reply, or null, becomes LastAckMessage.
    /// </summary>
    private async Task ExecuteSendAsync(Func<Task<SecsMessage?>> send, string successMessage)
    {
        if (!CanSend)
        {
            StatusMessage = Loc.T("SecsGem.Debug.StatusNotSelected", "HSMS 尚未 Selected，不能发送 SECS/GEM 数据消息。");
            return;
        }

        await ExecuteAsync(async () =>
        {
            SecsMessage? reply = await send().ConfigureAwait(false);
            LastAckMessage = FormatAckMessage(reply);
        }, successMessage);
    }

    /// <summary>
    /// Body texts use the indented form of the templates: L opens a list, each nested level adds
    /// two spaces, and items carry an A: prefix. With the defaults this gives L, then A:LP1,
    /// A:CARRIER-001 and A:10101010. The builders join lines with Environment.NewLine, while the
    /// templates use \n.
    /// </summary>
    private string BuildCarrierReadBody()
    {
        return string.Join(
            Environment.NewLine,
            "L",
            "  A:" + CarrierLoadPortId,
            "  A:" + CarrierId,
            "  A:" + CarrierSlotMap);
    }

    private string BuildRfidWriteBody()
    {
        return string.Join(
            Environment.NewLine,
            "L",
            "  A:" + RfidTargetId,
            "  A:" + RfidMaterialId);
    }

    /// <summary>
    /// Event body: the target id, the Ssack text, a fixed A:1, then a nested list of message name
    /// and material id. With the default fields it matches the S18F71 template.
    /// </summary>
    private string BuildRfidEventBody()
    {
        return string.Join(
            Environment.NewLine,
            "L",
            "  A:" + RfidTargetId,
            "  A:" + RfidSsack,
            "  A:1",
            "  L",
            "    A:" + RfidMessageName,
            "    A:" + RfidMaterialId);
    }

    /// <summary>
    /// Attribute query: the object spec followed by a fixed list of five attribute names, the same
    /// as the S14F1 template when the spec is CARRIER:1.
    /// </summary>
    private string BuildCarrierAttributeQueryBody()
    {
        return string.Join(
            Environment.NewLine,
            "L",
            "  A:" + CarrierObjectSpec,
            "  L",
            "    A:ID",
            "    A:CARRIERID",
            "    A:SLOTMAP",
            "    A:READSTATE",
            "    A:READTIME");
    }

    /// <summary>
    /// A null reply shows the no-ACK text; otherwise the text names the reply's stream, function
    /// and system bytes.
    /// </summary>
    private static string FormatAckMessage(SecsMessage? reply)
    {
        return reply is null
            ? Loc.T("SecsGem.Debug.NoAck", "未等待 ACK")
            : $"收到 S{reply.Stream}F{reply.Function} ACK，SystemBytes={reply.SystemBytes}";
    }

    /// <summary>
    /// Rebuilds every picker from the session manager and the settings service. The keys of the
    /// current selections are captured first, because the Clear calls and reassignments below
    /// replace the option objects. Each selection is then restored by id, falling back to a
    /// default.
    /// </summary>
    private void LoadDefOptions()
    {
        string? selectedConnectionId = SelectedConnection?.ConnectionId;
        uint? selectedEventId = SelectedEventDef?.CeId;
        uint? selectedAlId = SelectedAlarmDef?.AlId;
        string? selectedRfidConnectionId = SelectedRfidConnection?.ConnectionId;
        SecsGemLogConnectionFilterKind selectedLogFilterKind = SelectedLogConnectionFilter?.Kind ?? SecsGemLogConnectionFilterKind.All;
        string? selectedLogConnectionId = SelectedLogConnectionFilter?.ConnectionId;

        ConnectionOptions.Clear();
        foreach (ISecsGemSessionContext context in _sessionManager.GetSessions().Where(context => context.Options.Enabled))
            ConnectionOptions.Add(new SecsGemConnectionOptionViewModel(context));
        // Fallback order: the same connection id as before, then the first EAP connection, then
        // the first enabled connection, else null. The setter runs, so an RFID pick also searches
        // RfidConnections, which still holds the previous entries at this point.
        SelectedConnection = ConnectionOptions
            .FirstOrDefault(connection => string.Equals(connection.ConnectionId, selectedConnectionId, StringComparison.OrdinalIgnoreCase))
            ?? ConnectionOptions.FirstOrDefault(connection => connection.Purpose == SecsGemConnectionPurpose.Eap)
            ?? ConnectionOptions.FirstOrDefault();

        LogConnectionFilters.Clear();
        // The filter list is rebuilt in this order: All, then an EAP filter tied to the fixed id
        // EapHost, then one filter per enabled RFID connection.
        LogConnectionFilters.Add(new SecsGemLogConnectionFilterViewModel(SecsGemLogConnectionFilterKind.All, null, Loc.T("SecsGem.Common.All", "全部")));
        LogConnectionFilters.Add(new SecsGemLogConnectionFilterViewModel(SecsGemLogConnectionFilterKind.Connection, "EapHost", "EAP"));
        foreach (SecsGemConnectionOptionViewModel connection in ConnectionOptions.Where(connection => connection.Purpose == SecsGemConnectionPurpose.Rfid))
            LogConnectionFilters.Add(new SecsGemLogConnectionFilterViewModel(SecsGemLogConnectionFilterKind.Connection, connection.ConnectionId, connection.DisplayName));
        SelectedLogConnectionFilter = LogConnectionFilters.FirstOrDefault(filter => filter.Kind == selectedLogFilterKind
            && string.Equals(filter.ConnectionId, selectedLogConnectionId, StringComparison.OrdinalIgnoreCase))
            ?? LogConnectionFilters.FirstOrDefault();
        RefreshFilteredLogs();

        RfidConnections.Clear();
        foreach (ISecsGemSessionContext context in _sessionManager.GetSessions().Where(context => context.Options.Enabled && context.Options.Purpose == SecsGemConnectionPurpose.Rfid))
            RfidConnections.Add(new SecsGemRfidConnectionOptionViewModel(context));
        // Restored from the RFID id captured at the top, so the result can differ from an RFID
        // entry picked through SelectedConnection above.
        SelectedRfidConnection = RfidConnections.FirstOrDefault(connection => string.Equals(connection.ConnectionId, selectedRfidConnectionId, StringComparison.OrdinalIgnoreCase))
            ?? RfidConnections.FirstOrDefault();

        EventDefinitions.Clear();
        // Only enabled event and alarm definitions are offered.
        foreach (SecsGemEventDef definition in _settingsService.LoadEventDefinitions().Where(definition => definition.Enabled))
            EventDefinitions.Add(new SecsGemEventDefOptionViewModel(definition));
        AlarmDefinitions.Clear();
        foreach (SecsGemAlarmDef definition in _settingsService.LoadAlarmDefinitions().Where(definition => definition.Enabled))
            AlarmDefinitions.Add(new SecsGemAlarmDefOptionViewModel(definition));
        // When the setter sees a new value, these assignments run ApplySelectedEventDef and
        // ApplySelectedAlarmDef, refilling the event and alarm form fields from the restored
        // definitions.
        SelectedEventDef = EventDefinitions.FirstOrDefault(definition => definition.CeId == selectedEventId) ?? EventDefinitions.FirstOrDefault();
        SelectedAlarmDef = AlarmDefinitions.FirstOrDefault(definition => definition.AlId == selectedAlId) ?? AlarmDefinitions.FirstOrDefault();
    }

    private void ApplySelectedEventDef()
    {
        if (SelectedEventDef is null)
        {
            return;
        }

        EventDataId = SelectedEventDef.DataId;
        CeId = SelectedEventDef.CeId;
        RptId = SelectedEventDef.RptId;
        ReportVariablesText = BuildVariablesTextFromReport(SelectedEventDef.RptId, SelectedEventDef.VariablesText);
    }

    private void ApplySelectedAlarmDef()
    {
        if (SelectedAlarmDef is null)
        {
            return;
        }

        AlId = SelectedAlarmDef.AlId;
        AlarmText = SelectedAlarmDef.AlarmText;
    }

    /// <summary>
    /// Builds the report's variables as TYPE:value lines in the order of the report's SVID list.
    /// Unknown SVIDs are dropped, and the fallback is returned when the report id is not defined or
    /// no line survives. Example: ids "1001, 1002" where only 1001 is defined, with type a and
    /// value READY, gives A:READY.
    /// </summary>
    private string BuildVariablesTextFromReport(uint reportId, string fallback)
    {
        SecsGemReportDef? report = _settingsService.LoadReportDefinitions().FirstOrDefault(definition => definition.RptId == reportId);
        if (report is null)
        {
            return fallback;
        }

        // ToDictionary throws if two variable definitions share an SVID. During a send that
        // surfaces as the failure status, but from a selection setter it propagates to the caller.
        Dictionary<uint, SecsGemVariableDef> variables = _settingsService.LoadVariableDefinitions().ToDictionary(definition => definition.Svid);
        List<string> lines = ParseSvids(report.VariableIdsText)
            .Select(variableId => variables.TryGetValue(variableId, out SecsGemVariableDef? variable) ? FormatVariable(variable) : null)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList()!;
        return lines.Count == 0 ? fallback : string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, keeps tokens that parse as unsigned integers
    /// and skips the rest; null yields nothing. For example "10; x, 20" followed by a newline and
    /// "-3" gives 10 and 20.
    /// </summary>
    private static IEnumerable<uint> ParseSvids(string text)
    {
        return (text ?? string.Empty)
            .Split([',', ';', '\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(token => uint.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id) ? id : (uint?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value);
    }

    /// <summary>
    /// A blank type defaults to U4; any other type is trimmed and uppercased, so type " u2 " with
    /// value 5 gives U2:5.
    /// </summary>
    private static string FormatVariable(SecsGemVariableDef variable)
    {
        string type = string.IsNullOrWhiteSpace(variable.Type) ? "U4" : variable.Type.Trim().ToUpperInvariant();
        return type + ":" + variable.Value;
    }

    /// <summary>
    /// Succeeds only when an RFID entry is selected and the manager still has a session for its id.
    /// On failure context is null and must not be used.
    /// </summary>
    private bool TryGetSelectedRfidSession(out ISecsGemSessionContext context)
    {
        context = null!;
        return SelectedRfidConnection is not null && _sessionManager.TryGetSession(SelectedRfidConnection.ConnectionId, out context!);
    }

    /// <summary>
    /// NotConnected and any state not listed here fall to the disconnected text.
    /// </summary>
    private static string FormatConnectionState(HsmsConnectionState state)
    {
        return state switch
        {
            HsmsConnectionState.Selected => Loc.T("SecsGem.Debug.StateSelected", "已握手 Selected"),
            HsmsConnectionState.TcpConnected => Loc.T("SecsGem.Debug.StateTcpConnected", "TCP 已连接"),
            HsmsConnectionState.Connecting => Loc.T("SecsGem.Debug.StateConnecting", "连接中"),
            HsmsConnectionState.Disconnecting => Loc.T("SecsGem.Debug.StateDisconnecting", "断开中"),
            _ => Loc.T("SecsGem.Debug.StateDisconnected", "未连接"),
        };
    }

    private static string FormatText(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!;

    /// <summary>
    /// Times use a fixed invariant format, and a null time shows a dash.
    /// </summary>
    private static string FormatTime(DateTime? value) => value?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Sessions may raise diagnostics on their own threads. The entry is therefore added directly
    /// only on the UI thread, or when no WPF application exists; otherwise it is queued with
    /// BeginInvoke without waiting.
    /// </summary>
    private void OnDiagnosticReceived(SecsGemDiagnosticEvent diagnosticEvent)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            AddDiagnostic(diagnosticEvent);
            return;
        }

        dispatcher.BeginInvoke(new Action(() => AddDiagnostic(diagnosticEvent)));
    }

    /// <summary>
    /// Every diagnostic goes to DebugEntries and to exactly one of the SECS or HSMS lists, and both
    /// lists share the same entry object. The matching filtered list gets the entry only if it
    /// passes the current log filter, and each list is trimmed to the cap on its own.
    /// </summary>
    private void AddDiagnostic(SecsGemDiagnosticEvent diagnosticEvent)
    {
        // A diagnostic whose message mentions S10F3 also updates LastTerminalMessage with its
        // local time and detail.
        if (diagnosticEvent.Message.Contains("S10F3", StringComparison.Ordinal))
            LastTerminalMessage = $"{diagnosticEvent.Timestamp.LocalDateTime:HH:mm:ss} {diagnosticEvent.Detail}";
        SecsGemDebugEntryViewModel entry = new(diagnosticEvent);
        DebugEntries.Add(entry);
        TrimHistory(DebugEntries);

        ObservableCollection<SecsGemDebugEntryViewModel> protocolEntries = IsSecsMessageDiagnostic(diagnosticEvent)
            ? SecsMessageEntries
            : HsmsEntries;
        protocolEntries.Add(entry);
        TrimHistory(protocolEntries);
        if (protocolEntries == SecsMessageEntries)
        {
            AddFilteredEntry(FilteredSecsMessageEntries, entry);
        }
        else
        {
            AddFilteredEntry(FilteredHsmsEntries, entry);
        }
        // The refresh ends by rebuilding both filtered lists from the full lists, so each
        // diagnostic also re-filters the whole history.
        RefreshSessionState();
    }

    /// <summary>
    /// Rebuilds both filtered lists from scratch, using the current log filter.
    /// </summary>
    private void RefreshFilteredLogs()
    {
        RefreshFilteredLogCollection(HsmsEntries, FilteredHsmsEntries);
        RefreshFilteredLogCollection(SecsMessageEntries, FilteredSecsMessageEntries);
    }

    private void RefreshFilteredLogCollection(IEnumerable<SecsGemDebugEntryViewModel> source, ObservableCollection<SecsGemDebugEntryViewModel> target)
    {
        target.Clear();
        foreach (SecsGemDebugEntryViewModel entry in source.Where(MatchesLogConnectionFilter))
            target.Add(entry);
    }

    /// <summary>
    /// With no filter selected, or an unknown kind, every entry passes.
    /// </summary>
    private bool MatchesLogConnectionFilter(SecsGemDebugEntryViewModel entry)
    {
        return SelectedLogConnectionFilter?.Kind switch
        {
            SecsGemLogConnectionFilterKind.All => true,
            SecsGemLogConnectionFilterKind.Connection => MatchesLogConnection(entry.ConnectionId, SelectedLogConnectionFilter.ConnectionId),
            _ => true
        };
    }

    /// <summary>
    /// A blank filter id matches everything. Otherwise the entry's connection id must equal the
    /// filter id ignoring case, so entries without a connection id match only a blank filter.
    /// </summary>
    private static bool MatchesLogConnection(string? entryConnectionId, string? filterConnectionId)
    {
        if (string.IsNullOrWhiteSpace(filterConnectionId))
            return true;
        if (string.Equals(filterConnectionId, "EapHost", StringComparison.OrdinalIgnoreCase))
            return string.Equals(entryConnectionId, "EapHost", StringComparison.OrdinalIgnoreCase);
        return string.Equals(entryConnectionId, filterConnectionId, StringComparison.OrdinalIgnoreCase);
    }

    private void AddFilteredEntry(ObservableCollection<SecsGemDebugEntryViewModel> entries, SecsGemDebugEntryViewModel entry)
    {
        if (!MatchesLogConnectionFilter(entry))
            return;
        entries.Add(entry);
        TrimHistory(entries);
    }

    /// <summary>
    /// Removes from the front, where the oldest entries sit because new ones are appended; adding
    /// one entry to a full list of 500 drops exactly one.
    /// </summary>
    private static void TrimHistory(ObservableCollection<SecsGemDebugEntryViewModel> entries)
    {
        while (entries.Count > MAX_HISTORY_ENTRIES)
            entries.RemoveAt(0);
    }

    /// <summary>
    /// Lines that begin with RECV or SEND are classed by their message text alone; other
    /// diagnostics count as SECS if either the message or the detail names a message. For example,
    /// SEND S6F11 goes to the SECS list and SEND Linktest.req to the HSMS list.
    /// </summary>
    private static bool IsSecsMessageDiagnostic(SecsGemDiagnosticEvent diagnosticEvent)
    {
        if (diagnosticEvent.Message.StartsWith("RECV ", StringComparison.Ordinal)
            || diagnosticEvent.Message.StartsWith("SEND ", StringComparison.Ordinal))
        {
            return ContainsSecsMessageName(diagnosticEvent.Message);
        }
        return ContainsSecsMessageName(diagnosticEvent.Message) || ContainsSecsMessageName(diagnosticEvent.Detail);
    }

    /// <summary>
    /// Looks anywhere in the text for an uppercase S, one or more digits, an uppercase F and a
    /// digit. Tracing S6F11: at index 0 the S is followed by 6, j stops at 2 on the F, and text[3]
    /// is 1, so it matches. Lowercase s6f11 or a bare S6 do not match.
    /// </summary>
    private static bool ContainsSecsMessageName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // The loop stops where fewer than four characters remain, the length of the shortest name
        // such as S1F1.
        for (int i = 0; i < text.Length - 3; i++)
        {
            if (text[i] != 'S' || !char.IsDigit(text[i + 1]))
                continue;
            int j = i + 2;
            while (j < text.Length && char.IsDigit(text[j]))
                j++;
            if (j < text.Length - 1 && text[j] == 'F' && char.IsDigit(text[j + 1]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Must run on the UI thread. When called from another thread, it re-posts itself through the
    /// dispatcher and returns at once, so the refresh happens later. It then re-announces every
    /// state-derived property, rebuilds the filtered logs and re-queries the commands.
    /// </summary>
    private void RefreshSessionState()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RefreshSessionState));
            return;
        }
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(ConnectionStateText));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsTcpConnected));
        OnPropertyChanged(nameof(IsDisconnected));
        OnPropertyChanged(nameof(ControlModeText));
        OnPropertyChanged(nameof(IsOffline));
        OnPropertyChanged(nameof(IsOnlineLocal));
        OnPropertyChanged(nameof(IsOnlineRemote));
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(CanSendRfid));
        OnPropertyChanged(nameof(CanSendEvent));
        OnPropertyChanged(nameof(CanSendAlarm));
        OnPropertyChanged(nameof(LocalEndpoint));
        OnPropertyChanged(nameof(LocalAddressHint));
        OnPropertyChanged(nameof(RemoteEndpoint));
        OnPropertyChanged(nameof(RfidConnectionStateText));
        OnPropertyChanged(nameof(IsSelectedConnectionSelected));
        OnPropertyChanged(nameof(IsSelectedConnectionTcpConnected));
        OnPropertyChanged(nameof(IsSelectedConnectionConnecting));
        OnPropertyChanged(nameof(IsSelectedConnectionDisconnected));
        OnPropertyChanged(nameof(SelectedConnectionStateText));
        OnPropertyChanged(nameof(SelectedConnectionModeText));
        OnPropertyChanged(nameof(SelectedConnectionLocalEndpoint));
        OnPropertyChanged(nameof(SelectedConnectionRemoteEndpoint));
        OnPropertyChanged(nameof(SelectedConnectionProtocolText));
        OnPropertyChanged(nameof(LogConnectionFilterText));
        OnPropertyChanged(nameof(LoadedProcessProgramText));
        OnPropertyChanged(nameof(CarrierStateText));
        OnPropertyChanged(nameof(LoadPortStateText));
        OnPropertyChanged(nameof(CarrierActionText));
        OnPropertyChanged(nameof(MaterialTrackingText));
        RefreshFilteredLogs();
        RaiseCommandStates();
    }

    /// <summary>
    /// Re-queries every command's CanExecute. A new command whose predicate reads session or
    /// selection state needs a line here as well, or its enabled state will not follow those
    /// changes through this path.
    /// </summary>
    private void RaiseCommandStates()
    {
        // The typed fields are called directly. The ICommand properties are cast, and a command
        // that is not a RelayCommand would be skipped without notice.
        _reloadSettingsCommand.RaiseCanExecuteChanged();
        _connectCommand.RaiseCanExecuteChanged();
        _disconnectCommand.RaiseCanExecuteChanged();
        _sendLinktestCommand.RaiseCanExecuteChanged();
        (SetOfflineCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SetOnlineLocalCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SetOnlineRemoteCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendEventReportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendAlarmCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendTerminalMessageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendManualMessageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendCarrierReadCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (QueryCarrierAttributesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ClearCarrierCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConnectRfidCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DisconnectRfidCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendRfidLinktestCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ReadRfidMaterialCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (WriteRfidMaterialCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendRfidAutoReadEventCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SendRfidRedButtonEventCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
