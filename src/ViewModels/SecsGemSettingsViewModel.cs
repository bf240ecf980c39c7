/*
 * Backs the SECS/GEM settings page: it opens an edit session on the settings service, spreads the
 * stored options into page-level fields, connection rows and six definition collections, lets the
 * user add, remove and link rows, then validates everything and writes one merged options record
 * back. Load obtains the edit handle `_edit`, and every later ReadEdit and Save call goes through
 * that handle. Save replaces the handle with the one the service returns. The three selection
 * properties feed each other through their setters. Equipment constant value changes raised by the
 * service are moved onto the UI dispatcher before they touch bound rows. Dispose detaches that
 * handler.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Plugin.Automation.SecsGem.Services;
using Plugin.Automation.SecsGem.Views;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Resources;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Gem.Standards;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace Plugin.Automation.SecsGem.ViewModels;

/// <summary>
/// SECS/GEM 设置页 ViewModel。
/// </summary>
public sealed class SecsGemSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// ECID range searched by NextAvailableId when a new equipment constant is added. The status
    /// and data variable pairs below work the same way. Alarms, events and reports have no such
    /// constants; their new IDs are the current maximum plus one.
    /// </summary>
    private const uint FirstEquipmentConstantId = 1000;
    private const uint LastEquipmentConstantId = 1999;
    private const uint FirstStatusVariableId = 2000;
    private const uint LastStatusVariableId = 2999;
    private const uint FirstDataVariableId = 3000;
    private const uint LastDataVariableId = 3999;

    /// <summary>
    /// Owns the edit session. Reads and the final write all go through it, using the `_edit`
    /// handle.
    /// </summary>
    private readonly SecsGemSettingsService _settingsService;
    /// <summary>
    /// Its settings are reloaded after an equipment constant's current value is applied, so the
    /// debug page sees the new value.
    /// </summary>
    private readonly SecsGemDebugViewModel _debug;
    private readonly IVariableService? _variableService;
    /// <summary>
    /// Opens the variable picker for BrowseVariable. When it is null, browsing does nothing.
    /// </summary>
    private readonly IVariableSelectionService? _variableSelectionService;
    /// <summary>
    /// Supplies the alarm rules for the alarm picker and for source-alarm validation. When it is
    /// null, the picker has no rows and validation treats every non-blank source alarm ID as
    /// unknown.
    /// </summary>
    private readonly IAlarmSystem? _alarmCatalog;
    /// <summary>
    /// Checked first for the current flow project in BuildFlowVariableItems. `_projectHost` is the
    /// fallback.
    /// </summary>
    private readonly IFlowWorkspace? _flowEditorService;
    private readonly IFlowProjectHost? _projectHost;
    /// <summary>
    /// Carries toast notifications after Save. When it is null, the result only appears in
    /// StatusMessage.
    /// </summary>
    private readonly IEventAggregator? _toastService;
    /// <summary>
    /// Handle from BeginEdit. It is null only until the constructor's Load call. Save swaps in the
    /// handle returned by the service, but only when the save succeeds.
    /// </summary>
    private BRAVANIA.Machine.Configuration.MachineDefinitionEdit? _edit = null;
    /// <summary>
    /// Page-level connection fields, filled by ApplyOptions. Save takes the host values from the
    /// single EAP connection row, not from these fields. These fields are used as the template for
    /// new RFID rows.
    /// </summary>
    private bool _isActive;
    private string _host = string.Empty;
    private int _port;
    private int _deviceId;
    private GemControlMode _initialControlMode;
    private double _connectTimeoutSeconds;
    private double _t3Seconds;
    private double _t5Seconds;
    private double _t6Seconds;
    private double _t7Seconds;
    private double _t8Seconds;
    private bool _autoReconnect;
    private double _linktestIntervalSeconds;
    private int _maxFrameLength;
    private bool _autoEnable;
    private bool _autoAddId;
    private bool _autoReleaseUploadedProcessPrograms;
    private uint _controlModeEventId;
    private string _mdln = string.Empty;
    private string _softRev = string.Empty;
    private string _statusMessage = Loc.T("SecsGem.Debug.StatusReady", "准备就绪");
    /// <summary>
    /// Holds whichever of the six row types is selected, so it is typed as object. Its setter keeps
    /// the category in step with the row's type.
    /// </summary>
    private object? _selectedGemDef;
    /// <summary>
    /// Starts on equipment constants, the same category that LoadDefinitions tries first when it
    /// picks the initial selection.
    /// </summary>
    private string _selectedGemDefCategory = GemDefCategoryKeys.EquipmentConstants;
    private SecsGemReportDefRowViewModel? _selectedReportDef;
    private SecsGemConnectionRowViewModel? _selectedConnection;

    /// <summary>
    /// 初始化 SECS/GEM 设置页。
    /// </summary>
    /// <param name="settingsService">设置服务。</param>
    /// <param name="debug">调试 ViewModel。</param>
    /// <param name="variableService">变量服务。</param>
    /// <param name="alarmCatalog">设备报警规则服务。</param>
    /// <param name="flowEditorService">流程编辑服务。</param>
    /// <param name="variableSelectionService">变量选择服务。</param>
    public SecsGemSettingsViewModel(
        SecsGemSettingsService settingsService,
        SecsGemDebugViewModel debug,
        IVariableService? variableService = null,
        IAlarmSystem? alarmCatalog = null,
        IFlowWorkspace? flowEditorService = null,
        IFlowProjectHost? projectHost = null,
        IEventAggregator? toastService = null,
        IVariableSelectionService? variableSelectionService = null)
    {
        // Every dependency except the settings service and debug view model may be null. Each
        // method that uses one checks it first.
        _settingsService = settingsService;
        _debug = debug;
        _variableService = variableService;
        _variableSelectionService = variableSelectionService;
        _alarmCatalog = alarmCatalog;
        _flowEditorService = flowEditorService;
        _toastService = toastService;
        _projectHost = projectHost;

        // The third argument is a range label. Only the first three ranges match the constants
        // used by NextAvailableId.
        GemDefCategories =
        [
            new(GemDefCategoryKeys.EquipmentConstants, Loc.T("SecsGem.Settings.CatEquipmentConstant", "设备常量 ECID"), "1000-1999"),
            new(GemDefCategoryKeys.StatusVariables, Loc.T("SecsGem.Settings.CatStatusVariable", "状态变量 SVID"), "2000-2999"),
            new(GemDefCategoryKeys.DataVariables, Loc.T("SecsGem.Settings.CatDataVariable", "数据变量 DVID"), "3000-3999"),
            new(GemDefCategoryKeys.Alarms, Loc.T("SecsGem.Settings.CatAlarm", "设备报警 ALID"), "4000-4999"),
            new(GemDefCategoryKeys.CollectionEvents, Loc.T("SecsGem.Settings.CatCollectionEvent", "采集事件 CEID"), "5000-5999"),
            new(GemDefCategoryKeys.Reports, Loc.T("SecsGem.Settings.CatReport", "数据报告 RPTID"), "6000-6999")
        ];
        // Created before Load runs, because Load sets SelectedReportDef and that setter clears and
        // refills this list.
        SelectedReportVariableReferences = [];

        // All collections must exist before Load, which clears and refills each of them.
        VariableDefinitions = [];
        ReportDefinitions = [];
        EventDefinitions = [];
        AlarmDefinitions = [];
        DataVariableDefinitions = [];
        EquipmentConstantDefinitions = [];

        Connections = [];

        SaveCommand = new RelayCommand(_ => Save());
        // Reloading starts a fresh edit session, which discards every unsaved change on the page.
        ReloadCommand = new RelayCommand(_ => Load());
        // Default options reach only the page-level fields. ApplyOptions then rebuilds the
        // connection rows from the current edit rather than from the defaults, and it leaves the
        // definition collections alone. As a result, unsaved connection row changes are also
        // dropped.
        ResetDefaultsCommand = new RelayCommand(_ =>
            ApplyOptions(new SecsGemOptions(), Loc.T("SecsGem.Settings.StatusResetDefaults", "已恢复默认值，点击保存后生效。")));
        AddRfidConnectionCommand = new RelayCommand(_ => AddRfidConnection());
        // The can-execute check refuses the EAP row, so the single host connection cannot be
        // removed from the page.
        RemoveRfidConnectionCommand = new RelayCommand(
            row => RemoveRfidConnection(row as SecsGemConnectionRowViewModel),
            row => row is SecsGemConnectionRowViewModel { IsEap: false });
        AddVariableDefCommand = new RelayCommand(_ => AddVariableDef());
        // Built-in status variables are generated on every load and cannot be removed.
        RemoveVariableDefCommand = new RelayCommand(
            row => RemoveVariableDef(row as SecsGemVariableDefRowViewModel),
            row => row is SecsGemVariableDefRowViewModel { IsBuiltIn: false });
        AddReportDefCommand = new RelayCommand(_ => AddReportDef());
        RemoveReportDefCommand = new RelayCommand(
            row => RemoveReportDef(row as SecsGemReportDefRowViewModel),
            row => row is SecsGemReportDefRowViewModel);
        SelectReportVariablesCommand = new RelayCommand(
            row => SelectReportVariables(row as SecsGemReportDefRowViewModel));
        AddEventDefCommand = new RelayCommand(_ => AddEventDef());
        RemoveEventDefCommand = new RelayCommand(
            row => RemoveEventDef(row as SecsGemEventDefRowViewModel),
            row => row is SecsGemEventDefRowViewModel);
        LinkReportDefCommand = new RelayCommand(
            row => LinkReportDef(row as SecsGemEventDefRowViewModel));
        AddAlarmDefCommand = new RelayCommand(_ => AddAlarmDef());
        RemoveAlarmDefCommand = new RelayCommand(
            row => RemoveAlarmDef(row as SecsGemAlarmDefRowViewModel),
            row => row is SecsGemAlarmDefRowViewModel);
        LinkSourceAlarmCommand = new RelayCommand(
            row => LinkSourceAlarm(row as SecsGemAlarmDefRowViewModel));
        AddDataVariableDefCommand = new RelayCommand(_ => AddDataVariableDef());
        RemoveDataVariableDefCommand = new RelayCommand(
            row => RemoveDataVariableDef(row as SecsGemDvDefRowViewModel),
            row => row is SecsGemDvDefRowViewModel);
        AddEquipmentConstantDefCommand = new RelayCommand(_ => AddEquipmentConstantDef());
        RemoveEquipmentConstantDefCommand = new RelayCommand(
            row => RemoveEquipmentConstantDef(row as SecsGemEcDefRowViewModel),
            row => row is SecsGemEcDefRowViewModel);
        // The row is passed straight through, and BrowseVariable decides what to do from the row's
        // type.
        BrowseVariableCommand = new RelayCommand(BrowseVariable);
        // Detached in Dispose. While it stays attached, the service holds a reference to this view
        // model.
        _settingsService.EquipmentConstantValueChanged += OnEquipmentConstantCurrentValueChanged;
        // Runs last, so that all commands and collections exist before the setters that Load
        // triggers use them.
        Load();
    }

    public ICommand SaveCommand { get; }

    public ICommand ReloadCommand { get; }

    public ICommand ResetDefaultsCommand { get; }

    public ICommand AddRfidConnectionCommand { get; }

    public ICommand RemoveRfidConnectionCommand { get; }

    public ICommand AddVariableDefCommand { get; }

    public ICommand RemoveVariableDefCommand { get; }

    public ICommand AddReportDefCommand { get; }

    public ICommand RemoveReportDefCommand { get; }

    public ICommand SelectReportVariablesCommand { get; }

    public ICommand AddEventDefCommand { get; }

    public ICommand RemoveEventDefCommand { get; }

    public ICommand LinkReportDefCommand { get; }

    public ICommand AddAlarmDefCommand { get; }

    public ICommand RemoveAlarmDefCommand { get; }

    public ICommand LinkSourceAlarmCommand { get; }

    public ICommand AddDataVariableDefCommand { get; }

    public ICommand RemoveDataVariableDefCommand { get; }

    public ICommand AddEquipmentConstantDefCommand { get; }

    public ICommand RemoveEquipmentConstantDefCommand { get; }

    public ICommand BrowseVariableCommand { get; }

    /// <summary>
    /// Every value of the enum, for binding to a selection list.
    /// </summary>
    public Array ControlModes { get; } = Enum.GetValues<GemControlMode>();

    public IReadOnlyList<SecsGemRfidProtocolOptionViewModel> RfidProtocols { get; } = SecsGemRfidProtocolOptionViewModel.All;

    public ObservableCollection<GemDefCategoryViewModel> GemDefCategories { get; }

    public ObservableCollection<SecsGemVariableReferenceViewModel> SelectedReportVariableReferences { get; }

    public ObservableCollection<SecsGemVariableDefRowViewModel> VariableDefinitions { get; }

    public ObservableCollection<SecsGemReportDefRowViewModel> ReportDefinitions { get; }

    public ObservableCollection<SecsGemEventDefRowViewModel> EventDefinitions { get; }

    public ObservableCollection<SecsGemAlarmDefRowViewModel> AlarmDefinitions { get; }

    public ObservableCollection<SecsGemDvDefRowViewModel> DataVariableDefinitions { get; }

    public ObservableCollection<SecsGemEcDefRowViewModel> EquipmentConstantDefinitions { get; }

    public ObservableCollection<SecsGemConnectionRowViewModel> Connections { get; }

    public SecsGemConnectionRowViewModel? SelectedConnection
    {
        get => _selectedConnection;
        set => SetProperty(ref _selectedConnection, value);
    }

    /// <summary>
    /// Read-only catalogs passed through from the standard definitions for display.
    /// </summary>
    public IReadOnlyList<GemMessageDef> StandardMessages => GemMessageCatalog.All;

    public IReadOnlyList<GemStandardDef> StandardDataNames => GemStandard.DataNames;

    public IReadOnlyList<GemStandardDef> StandardAcknowledgements => GemStandard.Acknowledgements;

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public string Host
    {
        get => _host;
        set => SetProperty(ref _host, value);
    }

    public int Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }

    public int DeviceId
    {
        get => _deviceId;
        set => SetProperty(ref _deviceId, value);
    }

    public GemControlMode InitialControlMode
    {
        get => _initialControlMode;
        set => SetProperty(ref _initialControlMode, value);
    }

    public double ConnectTimeoutSeconds
    {
        get => _connectTimeoutSeconds;
        set => SetProperty(ref _connectTimeoutSeconds, value);
    }

    public double T3Seconds
    {
        get => _t3Seconds;
        set => SetProperty(ref _t3Seconds, value);
    }

    public double T5Seconds
    {
        get => _t5Seconds;
        set => SetProperty(ref _t5Seconds, value);
    }

    public double T6Seconds
    {
        get => _t6Seconds;
        set => SetProperty(ref _t6Seconds, value);
    }

    public double T7Seconds
    {
        get => _t7Seconds;
        set => SetProperty(ref _t7Seconds, value);
    }

    public double T8Seconds
    {
        get => _t8Seconds;
        set => SetProperty(ref _t8Seconds, value);
    }

    public bool AutoReconnect
    {
        get => _autoReconnect;
        set => SetProperty(ref _autoReconnect, value);
    }

    public double LinktestIntervalSeconds
    {
        get => _linktestIntervalSeconds;
        set => SetProperty(ref _linktestIntervalSeconds, value);
    }

    public int MaxFrameLength
    {
        get => _maxFrameLength;
        set => SetProperty(ref _maxFrameLength, value);
    }

    public bool AutoEnable
    {
        get => _autoEnable;
        set => SetProperty(ref _autoEnable, value);
    }

    public bool AutoAddId
    {
        get => _autoAddId;
        set => SetProperty(ref _autoAddId, value);
    }

    public bool AutoReleaseUploadedProcessPrograms
    {
        get => _autoReleaseUploadedProcessPrograms;
        set => SetProperty(ref _autoReleaseUploadedProcessPrograms, value);
    }

    public uint ControlModeEventId
    {
        get => _controlModeEventId;
        set => SetProperty(ref _controlModeEventId, value);
    }

    public string Mdln
    {
        get => _mdln;
        set => SetProperty(ref _mdln, value);
    }

    public string SoftRev
    {
        get => _softRev;
        set => SetProperty(ref _softRev, value);
    }

    /// <summary>
    /// Only this class sets the status. Load, Save, the link dialogs and equipment constant updates
    /// each write their outcome here.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public object? SelectedGemDef
    {
        get => _selectedGemDef;
        set
        {
            // Setting the field first means that UpdateSelectedGemDefCategory sees the new value
            // when it compares against SelectedReportDef.
            if (SetProperty(ref _selectedGemDef, value))
            {
                UpdateSelectedGemDefCategory(value);
            }
        }
    }

    public string SelectedGemDefCategory
    {
        get => _selectedGemDefCategory;
        set
        {
            // Choosing a category moves the selection to a row of that category.
            // UpdateSelectedGemDefCategory writes the field directly so that this branch does not
            // run again.
            if (SetProperty(ref _selectedGemDefCategory, value))
            {
                SelectDefaultDefForCategory(value);
            }
        }
    }

    public SecsGemReportDefRowViewModel? SelectedReportDef
    {
        get => _selectedReportDef;
        set
        {
            if (SetProperty(ref _selectedReportDef, value))
            {
                // Removing the handler before adding it leaves at most one subscription on the new
                // row, even when the same row is selected again later.
                if (value is not null)
                {
                    value.VariableIdsTextChanged -= RefreshSelectedReportVariableReferences;
                    value.VariableIdsTextChanged += RefreshSelectedReportVariableReferences;
                    // Mirrors the report into the general selection. The loop back through
                    // UpdateSelectedGemDefCategory stops there because SelectedReportDef already
                    // holds this row.
                    SelectedGemDef = value;
                }

                // Also runs when the value is null, so the reference list is emptied rather than
                // left showing the previous report.
                RefreshSelectedReportVariableReferences();
            }
        }
    }

    /// <summary>
    /// 加载 SECS/GEM 设置。
    /// </summary>
    public void Load()
    {
        // Each load opens a new edit. ApplyOptions and LoadDefinitions then both read from this
        // handle, so they see the same snapshot.
        _edit = _settingsService.BeginEdit();
        ApplyOptions(_settingsService.ReadEdit(_edit), Loc.T("SecsGem.Settings.StatusLoaded", "已加载 SECS/GEM 设置。"));
        LoadDefinitions();
    }

    private void Save()
    {
        // Validation runs first and stops at the first failing rule. Its message is shown, and
        // nothing is written.
        if (!TryValidate(out var message))
        {
            StatusMessage = message;
            return;
        }

        // TryValidateConnections has already required exactly one EAP row, so SingleOrDefault
        // cannot meet two. The null check still covers the case of none.
        var hostConnection = Connections.SingleOrDefault(connection => connection.Purpose == SecsGemConnectionPurpose.Eap);
        if (hostConnection is null)
        {
            StatusMessage = Loc.T("SecsGem.Settings.StatusNeedHost", "至少需要配置 1 条 SECS/GEM Host 连接。");
            return;
        }

        // Starts from the stored options, so any property not listed here keeps its stored value.
        // Host settings come from the EAP row; only the last four scalar fields come from the
        // page. Seconds become TimeSpans; for example, 10.5 becomes 10.5 seconds. The DeviceId
        // cast is within range because validation limits it to 0 through 65535.
        var options = _settingsService.ReadEdit(_edit) with
        {
            IsActive = hostConnection.IsActive,
            Host = hostConnection.Host,
            Port = hostConnection.Port,
            DeviceId = (ushort)hostConnection.DeviceId,
            InitialControlMode = hostConnection.InitialControlMode,
            ConnectTimeout = TimeSpan.FromSeconds(hostConnection.ConnectTimeoutSeconds),
            T3 = TimeSpan.FromSeconds(hostConnection.T3Seconds),
            T5 = TimeSpan.FromSeconds(hostConnection.T5Seconds),
            T6 = TimeSpan.FromSeconds(hostConnection.T6Seconds),
            T7 = TimeSpan.FromSeconds(hostConnection.T7Seconds),
            T8 = TimeSpan.FromSeconds(hostConnection.T8Seconds),
            AutoReconnect = hostConnection.AutoReconnect,
            LinktestInterval = TimeSpan.FromSeconds(hostConnection.LinktestIntervalSeconds),
            MaxFrameLength = hostConnection.MaxFrameLength,
            AutoEnable = hostConnection.AutoEnable,
            AutoAddId = hostConnection.AutoAddId,
            AutoReleaseUploadedProcessPrograms = AutoReleaseUploadedProcessPrograms,
            ControlModeEventId = ControlModeEventId,
            Mdln = Mdln,
            SoftRev = SoftRev,
            Connections = [.. Connections.Select(connection => connection.ToModel())],
            VariableDefinitions = [.. VariableDefinitions.Where(definition => !definition.IsBuiltIn).Select(definition => definition.ToModel())],
            ReportDefinitions = [.. ReportDefinitions.Select(definition => definition.ToModel())],
            EventDefinitions = [.. EventDefinitions.Select(definition => definition.ToModel())],
            AlarmDefinitions = [.. AlarmDefinitions.Select(definition => definition.ToModel())],
            DataVariableDefinitions = [.. DataVariableDefinitions.Select(definition => definition.ToModel())],
            EquipmentConstantDefinitions = [.. EquipmentConstantDefinitions.Select(definition => definition.ToModel())]
        };

        try
        {
            // The service returns a new edit handle, and later reads use it. If Save throws, the
            // old handle is kept and the exception text is shown as a warning.
            _edit = _settingsService.Save(_edit, options);
            StatusMessage = "SECS/GEM 设置已保存，重启软件后生效。";
            if (_toastService is not null)
                ToastNotificationPublisher.PublishToast(_toastService,StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            if (_toastService is not null)
                ToastNotificationPublisher.PublishToast(_toastService,StatusMessage, ToastLevel.Warning);
        }
    }

    /// <summary>
    /// Copies option values into the page fields, converting each TimeSpan to seconds; 30 seconds
    /// becomes 30.0. Connection rows are then rebuilt from the edit, not from `options`.
    /// </summary>
    private void ApplyOptions(SecsGemOptions options, string statusMessage)
    {
        IsActive = options.IsActive;
        Host = options.Host;
        Port = options.Port;
        DeviceId = options.DeviceId;
        InitialControlMode = options.InitialControlMode;
        ConnectTimeoutSeconds = options.ConnectTimeout.TotalSeconds;
        T3Seconds = options.T3.TotalSeconds;
        T5Seconds = options.T5.TotalSeconds;
        T6Seconds = options.T6.TotalSeconds;
        T7Seconds = options.T7.TotalSeconds;
        T8Seconds = options.T8.TotalSeconds;
        AutoReconnect = options.AutoReconnect;
        LinktestIntervalSeconds = options.LinktestInterval.TotalSeconds;
        MaxFrameLength = options.MaxFrameLength;
        AutoEnable = options.AutoEnable;
        AutoAddId = options.AutoAddId;
        AutoReleaseUploadedProcessPrograms = options.AutoReleaseUploadedProcessPrograms;
        ControlModeEventId = options.ControlModeEventId;
        Mdln = options.Mdln;
        SoftRev = options.SoftRev;
        LoadConnections();
        StatusMessage = statusMessage;
    }

    private void LoadConnections()
    {
        // The selection is cleared before the rows are cleared, so it never points at a row that
        // is no longer in the list.
        SelectedConnection = null;
        Connections.Clear();
        foreach (var connection in _settingsService.ReadEdit(_edit).Connections)
        {
            Connections.Add(new SecsGemConnectionRowViewModel(connection));
        }
    }

    private void AddRfidConnection()
    {
        // Finds the lowest RFID index whose generated ID is not taken, comparing without regard to
        // case. If the IDs for indexes 1 and 2 exist, the new row uses index 3.
        var nextIndex = 1;
        while (Connections.Any(connection =>
                   string.Equals(connection.ConnectionId, SecsGemConnectionIds.CreateRfid(nextIndex), StringComparison.OrdinalIgnoreCase)))
        {
            nextIndex++;
        }

        // With no rows the port is 5001. Otherwise it is one above the highest existing port,
        // capped at 65535; existing ports 5000 and 5001 give 5002.
        var nextPort = Connections.Count == 0
            ? 5001
            : Math.Min(65535, Connections.Max(connection => connection.Port) + 1);
        // Copies its settings from the page-level fields and sets the device ID to the page
        // DeviceId (raised to at least 0) plus the index, capped at 65535. With DeviceId 0 and
        // index 3, the device ID is 3.
        var connection = new SecsGemConnectionRowViewModel(new SecsGemConnectionOptions
        {
            ConnectionId = SecsGemConnectionIds.CreateRfid(nextIndex),
            Enabled = true,
            Purpose = SecsGemConnectionPurpose.Rfid,
            RfidProtocol = RfidProtocolKind.Vco,
            IsActive = IsActive,
            Host = Host,
            Port = nextPort,
            DeviceId = (ushort)Math.Min(65535, Math.Max(0, DeviceId) + nextIndex),
            InitialControlMode = InitialControlMode,
            ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
            T3 = TimeSpan.FromSeconds(T3Seconds),
            T5 = TimeSpan.FromSeconds(T5Seconds),
            T6 = TimeSpan.FromSeconds(T6Seconds),
            T7 = TimeSpan.FromSeconds(T7Seconds),
            T8 = TimeSpan.FromSeconds(T8Seconds),
            AutoReconnect = AutoReconnect,
            LinktestInterval = TimeSpan.FromSeconds(LinktestIntervalSeconds),
            MaxFrameLength = MaxFrameLength,
            AutoEnable = AutoEnable,
            AutoAddId = AutoAddId
        });
        // The new row is selected straight away so its details can be edited.
        Connections.Add(connection);
        SelectedConnection = connection;
    }

    private void RemoveRfidConnection(SecsGemConnectionRowViewModel? connection)
    {
        // Repeats the command's EAP check so that a direct call also keeps the host row.
        if (connection is null || connection.IsEap)
        {
            return;
        }

        if (SelectedConnection == connection)
        {
            SelectedConnection = null;
        }

        Connections.Remove(connection);
    }

    private void LoadDefinitions()
    {
        // Saved definitions are added first with IsBuiltIn false. A built-in SVID that a saved
        // definition already uses is then skipped, so the saved row takes precedence at that ID.
        VariableDefinitions.Clear();
        foreach (var definition in _settingsService.ReadEdit(_edit).VariableDefinitions)
        {
            VariableDefinitions.Add(new SecsGemVariableDefRowViewModel(definition, false));
        }

        // For example, if a saved definition uses SVID 2003, the built-in row that would have
        // taken 2003 is not added, and the other 18 built-ins are.
        foreach (var builtInDefinition in CreateBuiltInStatusVariableDefinitions()
                     .Where(definition => VariableDefinitions.All(item => item.Svid != definition.Svid)))
        {
            VariableDefinitions.Add(new SecsGemVariableDefRowViewModel(builtInDefinition, true));
        }

        ReportDefinitions.Clear();
        foreach (var definition in _settingsService.ReadEdit(_edit).ReportDefinitions)
        {
            ReportDefinitions.Add(new SecsGemReportDefRowViewModel(definition));
        }

        EventDefinitions.Clear();
        foreach (var definition in _settingsService.ReadEdit(_edit).EventDefinitions)
        {
            EventDefinitions.Add(new SecsGemEventDefRowViewModel(definition));
        }

        AlarmDefinitions.Clear();
        foreach (var definition in _settingsService.ReadEdit(_edit).AlarmDefinitions)
        {
            AlarmDefinitions.Add(new SecsGemAlarmDefRowViewModel(definition));
        }

        DataVariableDefinitions.Clear();
        foreach (var definition in _settingsService.ReadEdit(_edit).DataVariableDefinitions)
        {
            DataVariableDefinitions.Add(new SecsGemDvDefRowViewModel(definition));
        }

        EquipmentConstantDefinitions.Clear();
        foreach (var definition in _settingsService.ReadEdit(_edit).EquipmentConstantDefinitions)
        {
            EquipmentConstantDefinitions.Add(new SecsGemEcDefRowViewModel(definition));
        }

        // The report is selected first: its setter moves the detail pane to it.
        SelectedReportDef = ReportDefinitions.FirstOrDefault();
        // The first non-empty collection wins, in this order: EC, SV, DV, alarm, event, report.
        SelectedGemDef = EquipmentConstantDefinitions.FirstOrDefault()
            ?? VariableDefinitions.FirstOrDefault()
            ?? DataVariableDefinitions.FirstOrDefault()
            ?? AlarmDefinitions.FirstOrDefault()
            ?? EventDefinitions.FirstOrDefault()
            ?? (object?)ReportDefinitions.FirstOrDefault();
    }

    private void UpdateSelectedGemDefCategory(object? definition)
    {
        // Maps the row type to its category. A null or unrecognised value keeps the current
        // category, which is also what SelectDefaultDefForCategory relies on when a category is
        // empty.
        var category = definition switch
        {
            SecsGemEcDefRowViewModel => GemDefCategoryKeys.EquipmentConstants,
            SecsGemVariableDefRowViewModel => GemDefCategoryKeys.StatusVariables,
            SecsGemEventDefRowViewModel => GemDefCategoryKeys.CollectionEvents,
            SecsGemAlarmDefRowViewModel => GemDefCategoryKeys.Alarms,
            SecsGemDvDefRowViewModel => GemDefCategoryKeys.DataVariables,
            SecsGemReportDefRowViewModel => GemDefCategoryKeys.Reports,
            _ => _selectedGemDefCategory
        };

        // Selecting a report through the general selection also makes it the report whose
        // variables are listed. The reference check stops the two setters from calling each other
        // forever.
        if (definition is SecsGemReportDefRowViewModel selectedReport && !ReferenceEquals(SelectedReportDef, selectedReport))
        {
            SelectedReportDef = selectedReport;
        }

        // Writes the field and raises the change notification directly, bypassing the setter. The
        // setter would call SelectDefaultDefForCategory and move the selection away from the row
        // the user just picked.
        if (_selectedGemDefCategory != category)
        {
            _selectedGemDefCategory = category;
            OnPropertyChanged(nameof(SelectedGemDefCategory));
        }
    }

    private void SelectDefaultDefForCategory(string category)
    {
        // Picks the first row of the category. For reports, the currently selected report is kept
        // if there is one. An empty category gives null, and an unknown key keeps the current
        // selection.
        object? definition = category switch
        {
            GemDefCategoryKeys.EquipmentConstants => EquipmentConstantDefinitions.FirstOrDefault(),
            GemDefCategoryKeys.StatusVariables => VariableDefinitions.FirstOrDefault(),
            GemDefCategoryKeys.CollectionEvents => EventDefinitions.FirstOrDefault(),
            GemDefCategoryKeys.Alarms => AlarmDefinitions.FirstOrDefault(),
            GemDefCategoryKeys.DataVariables => DataVariableDefinitions.FirstOrDefault(),
            GemDefCategoryKeys.Reports => SelectedReportDef ?? ReportDefinitions.FirstOrDefault(),
            _ => SelectedGemDef
        };

        SelectedGemDef = definition;
    }

    private void RefreshSelectedReportVariableReferences()
    {
        // The list is rebuilt from scratch each time, in the order the IDs appear in the report
        // text. Duplicate IDs produce duplicate entries.
        SelectedReportVariableReferences.Clear();

        if (SelectedReportDef is null)
        {
            return;
        }

        foreach (var variableId in ParseIds(SelectedReportDef.VariableIdsText))
        {
            // Status variables are searched before data variables, so an ID defined in both is
            // listed once, as an SVID.
            var svidDefinition = VariableDefinitions.FirstOrDefault(definition => definition.Svid == variableId);
            if (svidDefinition is not null)
            {
                SelectedReportVariableReferences.Add(new SecsGemVariableReferenceViewModel("SVID", svidDefinition.Svid, svidDefinition.Name));
                continue;
            }

            var dvidDefinition = DataVariableDefinitions.FirstOrDefault(definition => definition.DvId == variableId);
            if (dvidDefinition is not null)
            {
                SelectedReportVariableReferences.Add(new SecsGemVariableReferenceViewModel("DVID", dvidDefinition.DvId, dvidDefinition.Name));
                continue;
            }

            // IDs that match neither list stay visible, marked unknown. For example, "2001,9"
            // gives an SVID entry for 2001 (if defined) and an unknown entry for 9.
            SelectedReportVariableReferences.Add(new SecsGemVariableReferenceViewModel(Loc.T("SecsGem.Common.Unknown", "未知"), variableId, Loc.T("SecsGem.Settings.RefNotFound", "未找到对应 SVID/DVID")));
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace. Tokens that do not parse as uint, and zero, are
    /// dropped: "12,abc,0; 7" yields 12 and 7. The result is evaluated lazily each time it is
    /// enumerated.
    /// </summary>
    private static IEnumerable<uint> ParseIds(string text)
    {
        return text
            .Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(token => uint.TryParse(token.Trim(), out var id) ? id : 0)
            .Where(id => id != 0);
    }

    private void OnEquipmentConstantCurrentValueChanged(uint ecid, string currentValue)
    {
        // The service may raise this event on any thread. The update is queued asynchronously onto
        // the UI dispatcher because it changes bound rows. It runs inline when already on the UI
        // thread or when no WPF application exists.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyEquipmentConstantCurrentValue(ecid, currentValue));
            return;
        }

        ApplyEquipmentConstantCurrentValue(ecid, currentValue);
    }

    private void ApplyEquipmentConstantCurrentValue(uint ecid, string currentValue)
    {
        // Changes for an ECID with no matching row on the page are ignored, so neither the debug
        // page nor the status is touched.
        var definition = EquipmentConstantDefinitions.FirstOrDefault(item => item.EcId == ecid);
        if (definition is null)
        {
            return;
        }

        // Only the displayed current value changes. The change reaches stored settings only
        // through a later Save.
        definition.CurrentValue = currentValue;
        _debug.ReloadSettings();
        StatusMessage = $"ECID {ecid} 当前值已更新为 {currentValue}。";
    }

    public void Dispose()
    {
        // Must be called when the page goes away, so the settings service stops calling into this
        // instance.
        _settingsService.EquipmentConstantValueChanged -= OnEquipmentConstantCurrentValueChanged;
    }

    private void BrowseVariable(object? row)
    {
        // Only status variable, data variable and equipment constant rows have a value source.
        // Anything else counts as a fixed constant and returns at once, as does any row whose
        // source is a fixed constant.
        var valueSource = row switch
        {
            SecsGemVariableDefRowViewModel statusVariable => statusVariable.ValueSource,
            SecsGemDvDefRowViewModel dataVariable => dataVariable.ValueSource,
            SecsGemEcDefRowViewModel equipmentConstant => equipmentConstant.CurrentValueSource,
            _ => SecsGemValueSources.FixedConstant
        };
        if (valueSource == SecsGemValueSources.FixedConstant)
        {
            return;
        }

        var currentPath = row switch
        {
            SecsGemVariableDefRowViewModel statusVariable => statusVariable.ValueVariablePath,
            SecsGemDvDefRowViewModel dataVariable => dataVariable.ValueVariablePath,
            SecsGemEcDefRowViewModel equipmentConstant => equipmentConstant.CurrentValueVariablePath,
            _ => string.Empty
        };
        if (_variableSelectionService is null)
        {
            return;
        }

        // For flow variable sources, global variables are hidden and the flow project's local
        // variables are offered instead. For other sources, global variables are offered with no
        // extra items. The row's current path, if it has one, is passed so it can be preselected.
        var result = _variableSelectionService.Select(new VariableSelectionRequest
        {
            Title = Loc.T("SecsGem.Settings.SelectVariableTitle", "选择变量"),
            IncludeGlobalVariables = valueSource != SecsGemValueSources.FlowVariable,
            IncludeReadOnly = true,
            AdditionalItems = valueSource == SecsGemValueSources.FlowVariable
                ? BuildFlowVariableItems().ToList()
                : [],
            CurrentPaths = string.IsNullOrWhiteSpace(currentPath) ? [] : [currentPath]
        });
        // A cancelled picker gives either no result or no selected item, and both leave the row
        // unchanged.
        var selected = result?.SelectedItem;
        if (selected is null)
        {
            return;
        }

        // The variable path, its current value text and the row's own value are all set from the
        // selection, so the row shows the variable's present value straight away.
        if (row is SecsGemVariableDefRowViewModel definition)
        {
            definition.ValueVariablePath = selected.Path;
            definition.ValueVariableCurrentValue = selected.ValueText;
            definition.Value = selected.ValueText;
            return;
        }

        if (row is SecsGemDvDefRowViewModel dataDefinition)
        {
            dataDefinition.ValueVariablePath = selected.Path;
            dataDefinition.ValueVariableCurrentValue = selected.ValueText;
            dataDefinition.Value = selected.ValueText;
            return;
        }

        if (row is SecsGemEcDefRowViewModel equipmentDefinition)
        {
            equipmentDefinition.CurrentValueVariablePath = selected.Path;
            equipmentDefinition.CurrentValueVariableCurrentValue = selected.ValueText;
            equipmentDefinition.CurrentValue = selected.ValueText;
        }
    }

    private IEnumerable<ResourceSelectionItem> BuildFlowVariableItems()
    {
        // The flow workspace's project is preferred. The project host is used only when the
        // workspace is missing or has no project.
        var project = _flowEditorService?.CurrentProject ?? _projectHost?.CurrentProject;
        if (project is null)
        {
            return [];
        }

        // Flattens stations, then local variable groups, then variables. The path is the bare
        // variable name and the group path is "Station/Group", so variables with the same name in
        // different stations share a path. The value text uses the current value, falls back to
        // the default value, and becomes empty if both are null.
        return project.Stations.SelectMany(station => station.LocalVariables.SelectMany(group => group.Variables.Select(variable => new ResourceSelectionItem
        {
            Path = variable.Name,
            DisplayName = variable.Name,
            SourceId = "Flow",
            SourceDisplayName = Loc.T("SecsGem.Settings.SourceFlowVariable", "流程变量"),
            GroupPath = $"{station.Name}/{group.Name}",
            TypeId = variable.DataType,
            TypeDisplayName = variable.DataType,
            ValueText = Convert.ToString(variable.Value ?? variable.DefaultValue) ?? string.Empty
        })));
    }

    /// <summary>
    /// Dialogs are owned by the active window, falling back to the main window. Without a WPF
    /// application there is no owner.
    /// </summary>
    private static Window? ResolveOwner()
    {
        if (Application.Current is null)
        {
            return null;
        }

        return Application.Current.Windows.OfType<Window>()
                                   .FirstOrDefault(window => window.IsActive) ?? Application.Current.MainWindow;
    }

    private static uint NextAvailableId(IEnumerable<uint> usedIds, uint firstId, uint lastId)
    {
        // Returns the lowest ID in the inclusive range that is not already used; for used {1000,
        // 1001, 1003} it returns 1002. If the whole range is taken, it returns lastId even though
        // that ID is in use, and TryValidate then reports the duplicate.
        var used = usedIds.ToHashSet();
        for (var id = firstId; id <= lastId; id++)
        {
            if (!used.Contains(id))
            {
                return id;
            }
        }

        return lastId;
    }

    private static bool IsBuiltInStatusVariableId(uint svid)
        => svid is >= FirstStatusVariableId and <= 2018;

    private static IEnumerable<SecsGemVariableDef> CreateBuiltInStatusVariableDefinitions()
    {
        // The position in this array fixes the SVID: index i becomes 2000 + i, so "CarrierId" at
        // index 2 becomes 2002. Reordering or inserting names changes the SVIDs of every later
        // entry.
        string[] names =
        [
            "LoadedProcessProgramId",
            "LoadPortId",
            "CarrierId",
            "CarrierSlotMap",
            "CarrierActionState",
            "LastCarrierAction",
            "MaterialId",
            "MaterialState",
            "MaterialLocation",
            "MaterialTrackingSource",
            "MaterialTrackingTime",
            "ProcessState",
            "ProcessStartTime",
            "ProcessEndTime",
            "ProcessAbortReason",
            "ControlJobId",
            "ControlJobState",
            "ProcessJobId",
            "ProcessJobState"
        ];

        for (var index = 0; index < names.Length; index++)
        {
            // Each built-in entry is ASCII type with a fixed constant source. The variable is not
            // picked by the user, so BrowseVariable ignores these rows.
            yield return new SecsGemVariableDef
            {
                Svid = FirstStatusVariableId + (uint)index,
                Name = names[index],
                Type = "A",
                Units = string.Empty,
                Value = "RuntimeVariable",
                ValueSource = SecsGemValueSources.FixedConstant
            };
        }
    }

    private void AddVariableDef()
    {
        // Because the built-in rows hold 2000–2018, the first status variable a user adds on a
        // fresh configuration gets SVID 2019.
        var svid = NextAvailableId(VariableDefinitions.Select(definition => definition.Svid), FirstStatusVariableId, LastStatusVariableId);
        var definition = new SecsGemVariableDefRowViewModel(new SecsGemVariableDef
        {
            Svid = svid,
            Name = $"Variable {svid}",
            Value = "0",
            Type = "U4",
            Units = "NA"
        }, false);
        VariableDefinitions.Add(definition);
        SelectedGemDef = definition;
    }

    private void RemoveVariableDef(SecsGemVariableDefRowViewModel? definition)
    {
        // Built-in rows are protected here as well as by the command's can-execute check.
        if (definition is null || definition.IsBuiltIn)
        {
            return;
        }

        VariableDefinitions.Remove(definition);
        // After removing the selected row, the first remaining status variable is selected, or
        // nothing if none remain.
        if (SelectedGemDef == definition)
        {
            SelectedGemDef = VariableDefinitions.FirstOrDefault();
        }
    }

    private void SelectReportVariables(SecsGemReportDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        // The picker lists status variables first, then data variables. With neither, the dialog
        // is not opened and the status explains why.
        var rows = BuildReportVariableRows().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = Loc.T("SecsGem.Settings.LinkNoVariable", "未找到 SVID/DVID，请先新增状态变量或数据变量。");
            return;
        }

        // The report's current IDs are preselected in the dialog. Text that does not parse is
        // dropped by ParseIds.
        var dialog = new SecsGemReportVariablePickerDialog(rows, ParseIds(definition.VariableIdsText))
        {
            Owner = ResolveOwner()
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The picker's choice replaces the whole ID text, comma-joined in the dialog's order; the
        // report is not appended to. The status reports how many IDs were bound.
        definition.VariableIdsText = string.Join(",", dialog.SelectedRows.Select(row => row.Vid));
        StatusMessage = $"RPTID {definition.RptId} 已绑定 {dialog.SelectedRows.Count} 个 VID。";
    }

    private IEnumerable<SecsGemReportVariablePickerRow> BuildReportVariableRows()
    {
        return VariableDefinitions.Select(definition => new SecsGemReportVariablePickerRow
        {
            Kind = "SVID",
            Vid = definition.Svid,
            Name = definition.Name,
            Type = definition.Type,
            Units = definition.Units
        }).Concat(DataVariableDefinitions.Select(definition => new SecsGemReportVariablePickerRow
        {
            Kind = "DVID",
            Vid = definition.DvId,
            Name = definition.Name,
            Type = definition.Type,
            Units = definition.Units
        }));
    }

    private void AddReportDef()
    {
        // The ID is one above the current maximum, starting at 6000. Gaps are not reused: reports
        // 6000 and 6005 give 6006.
        var rptId = ReportDefinitions.Count == 0
            ? 6000
            : ReportDefinitions.Max(definition => definition.RptId) + 1;
        var definition = new SecsGemReportDefRowViewModel(new SecsGemReportDef
        {
            RptId = rptId,
            Name = $"Report {rptId}",
            VariableIdsText = string.Empty
        });
        ReportDefinitions.Add(definition);
        // The report selection is set first, and its setter already updates the general selection.
        // The next assignment therefore finds the same value and changes nothing.
        SelectedReportDef = definition;
        SelectedGemDef = definition;
    }

    private void RemoveReportDef(SecsGemReportDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        ReportDefinitions.Remove(definition);
        if (SelectedReportDef == definition)
        {
            // Both selections are moved when the removed report held either of them. Each falls
            // back to the first remaining report, or null.
            SelectedReportDef = ReportDefinitions.FirstOrDefault();
        }

        if (SelectedGemDef == definition)
        {
            SelectedGemDef = ReportDefinitions.FirstOrDefault();
        }
    }

    private void AddEventDef()
    {
        // Follows the same maximum-plus-one rule as reports, starting at 5000.
        var ceId = EventDefinitions.Count == 0
            ? 5000
            : EventDefinitions.Max(definition => definition.CeId) + 1;
        // A new event starts enabled with DataId 1, RptId 6000 and fixed variable text. RptId 6000
        // is used even when no report with that ID exists.
        var definition = new SecsGemEventDefRowViewModel(new SecsGemEventDef
        {
            Enabled = true,
            CeId = ceId,
            Name = $"Event {ceId}",
            DataId = 1,
            RptId = 6000,
            VariablesText = "A:READY"
        });
        EventDefinitions.Add(definition);
        SelectedGemDef = definition;
    }

    private void RemoveEventDef(SecsGemEventDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        EventDefinitions.Remove(definition);
        if (SelectedGemDef == definition)
        {
            SelectedGemDef = EventDefinitions.FirstOrDefault();
        }
    }

    private void LinkReportDef(SecsGemEventDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        // The report rows are copied into picker rows, so the dialog never edits the report
        // definitions themselves.
        var rows = ReportDefinitions.Select(report => new SecsGemReportPickerRow
        {
            RptId = report.RptId,
            Name = report.Name,
            VariableIdsText = report.VariableIdsText
        }).ToList();
        if (rows.Count == 0)
        {
            StatusMessage = Loc.T("SecsGem.Settings.LinkNoReport", "未找到 RPTID，请先新增数据报告。");
            return;
        }

        // The event's linked report IDs are parsed and preselected in the dialog.
        var dialog = new SecsGemReportPickerDialog(rows, ParseIds(definition.LinkedReportIdsText))
        {
            Owner = ResolveOwner()
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The selection replaces the linked ID text in full, as a comma-separated list of the
        // chosen IDs.
        definition.LinkedReportIdsText = string.Join(",", dialog.SelectedRows.Select(row => row.RptId));
        StatusMessage = $"CEID {definition.CeId} 已关联 {dialog.SelectedRows.Count} 个 RPTID。";
    }

    private void LinkSourceAlarm(SecsGemAlarmDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        var rows = BuildAlarmPickerRows().ToList();
        if (rows.Count == 0)
        {
            StatusMessage = Loc.T("SecsGem.Settings.LinkNoAlarm", "未找到设备报警规则配置，请先在报警规则配置页维护报警规则。");
            return;
        }

        // The dialog receives the currently linked source alarm ID along with the rows from the
        // alarm catalog.
        var dialog = new SecsGemAlarmPickerDialog(rows, definition.SourceAlarmId)
        {
            Owner = ResolveOwner()
        };
        // A cancelled dialog, or one confirmed with nothing selected, leaves the alarm definition
        // unchanged.
        if (dialog.ShowDialog() != true || dialog.Selected is null)
        {
            return;
        }

        definition.SourceAlarmId = dialog.Selected.AlarmId;
        // The name and alarm text are taken from the catalog entry only when they are ASCII.
        // Otherwise the alarm ID itself is used, so these fields pass the later ASCII check.
        definition.Name = ToSecsGemAsciiText(dialog.Selected.DisplayName, dialog.Selected.AlarmId);
        definition.AlarmText = ToSecsGemAsciiText(dialog.Selected.DefaultText, dialog.Selected.AlarmId);
        StatusMessage = $"ALID {definition.AlId} 已关联设备报警 {dialog.Selected.AlarmId}。";
    }

    private static string ToSecsGemAsciiText(string? value, string fallback)
    {
        // A blank value falls back to the given fallback. A non-blank value is trimmed and kept
        // only if every character is ASCII. The fallback is returned as is, without being checked.
        var normalized = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return IsAsciiText(normalized) ? normalized : fallback;
    }

    private IEnumerable<SecsGemAlarmPickerRow> BuildAlarmPickerRows()
    {
        // Returns an empty sequence when there is no alarm catalog, which makes LinkSourceAlarm
        // show its "no alarms" status.
        return _alarmCatalog?.GetAllCfg()
            .Select(SecsGemAlarmPickerRow.FromEntry)
            ?? [];
    }

    private void AddAlarmDef()
    {
        // Follows the same maximum-plus-one rule, starting at 4000, with no upper bound.
        var alId = AlarmDefinitions.Count == 0
            ? 4000
            : AlarmDefinitions.Max(definition => definition.AlId) + 1;
        var definition = new SecsGemAlarmDefRowViewModel(new SecsGemAlarmDef
        {
            Enabled = true,
            AlId = alId,
            Name = $"Alarm {alId}",
            AlarmText = "Alarm text"
        });
        AlarmDefinitions.Add(definition);
        SelectedGemDef = definition;
    }

    private void RemoveAlarmDef(SecsGemAlarmDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        AlarmDefinitions.Remove(definition);
        if (SelectedGemDef == definition)
        {
            SelectedGemDef = AlarmDefinitions.FirstOrDefault();
        }
    }

    private void AddDataVariableDef()
    {
        // Searches for the lowest free DVID between 3000 and 3999.
        var dvId = NextAvailableId(DataVariableDefinitions.Select(definition => definition.DvId), FirstDataVariableId, LastDataVariableId);
        var definition = new SecsGemDvDefRowViewModel(new SecsGemDataVariableDef
        {
            DvId = dvId,
            Name = $"Data Variable {dvId}",
            Value = "0",
            Type = "U4",
            Units = "NA"
        });
        DataVariableDefinitions.Add(definition);
        SelectedGemDef = definition;
    }

    private void RemoveDataVariableDef(SecsGemDvDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        DataVariableDefinitions.Remove(definition);
        if (SelectedGemDef == definition)
        {
            SelectedGemDef = DataVariableDefinitions.FirstOrDefault();
        }
    }

    private void AddEquipmentConstantDef()
    {
        // Searches for the lowest free ECID between 1000 and 1999. A new constant starts at a
        // default and current value of 0, with no minimum or maximum.
        var ecId = NextAvailableId(EquipmentConstantDefinitions.Select(definition => definition.EcId), FirstEquipmentConstantId, LastEquipmentConstantId);
        var definition = new SecsGemEcDefRowViewModel(new SecsGemEquipmentConstantDef
        {
            EcId = ecId,
            Name = $"Equipment Constant {ecId}",
            Type = "U4",
            Units = "NA",
            DefaultValue = "0",
            CurrentValue = "0",
            MinimumValue = string.Empty,
            MaximumValue = string.Empty
        });
        EquipmentConstantDefinitions.Add(definition);
        SelectedGemDef = definition;
    }

    private void RemoveEquipmentConstantDef(SecsGemEcDefRowViewModel? definition)
    {
        if (definition is null)
        {
            return;
        }

        EquipmentConstantDefinitions.Remove(definition);
        if (SelectedGemDef == definition)
        {
            SelectedGemDef = EquipmentConstantDefinitions.FirstOrDefault();
        }
    }

    private bool TryValidate(out string message)
    {
        // Checks run in a fixed order, and only the first failure's message is returned.
        // Page-level fields are checked first, then ASCII text, then connections, then ID
        // uniqueness, then cross-references.
        if (ControlModeEventId == 0)
        {
            message = "控制模式事件 ID 必须大于 0。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(Mdln))
        {
            message = "MDLN / 设备型号不能为空。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(SoftRev))
        {
            message = "SOFTREV / 软件版本不能为空。";
            return false;
        }

        if (!TryValidateAsciiTexts(out message))
        {
            return false;
        }

        if (!TryValidateConnections(out message))
        {
            return false;
        }

        // GroupBy finds the first ID used more than once. The null-conditional Key is a nullable
        // uint, so null means no duplicate. Built-in rows take part in this check, so editing a
        // saved row's SVID to a built-in value fails here.
        var duplicateVariableVid = VariableDefinitions
            .GroupBy(definition => definition.Svid)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateVariableVid is not null)
        {
            message = $"变量 VID {duplicateVariableVid} 重复。";
            return false;
        }

        var duplicateReportId = ReportDefinitions
            .GroupBy(definition => definition.RptId)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateReportId is not null)
        {
            message = $"报告 RPTID {duplicateReportId} 重复。";
            return false;
        }

        var duplicateEventId = EventDefinitions
            .GroupBy(definition => definition.CeId)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateEventId is not null)
        {
            message = $"事件 CEID {duplicateEventId} 重复。";
            return false;
        }

        var duplicateAlarmId = AlarmDefinitions
            .GroupBy(definition => definition.AlId)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateAlarmId is not null)
        {
            message = $"报警 ALID {duplicateAlarmId} 重复。";
            return false;
        }

        var duplicateDataVid = DataVariableDefinitions
            .GroupBy(definition => definition.DvId)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateDataVid is not null)
        {
            message = $"数据变量 DVID {duplicateDataVid} 重复。";
            return false;
        }

        var duplicateEquipmentConstantEcId = EquipmentConstantDefinitions
            .GroupBy(definition => definition.EcId)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateEquipmentConstantEcId is not null)
        {
            message = $"设备常量 ECID {duplicateEquipmentConstantEcId} 重复。";
            return false;
        }

        // Source alarm IDs are compared without regard to case. Blank IDs are allowed, meaning the
        // alarm is not linked to a source alarm.
        var sourceAlarmIds = _alarmCatalog?.GetAllCfg()
            .Select(entry => entry.AlarmId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        var unknownSourceAlarm = AlarmDefinitions
            .Select(definition => definition.SourceAlarmId)
            .FirstOrDefault(sourceAlarmId => !string.IsNullOrWhiteSpace(sourceAlarmId)
                                             && !sourceAlarmIds.Contains(sourceAlarmId));
        if (!string.IsNullOrWhiteSpace(unknownSourceAlarm))
        {
            message = $"设备报警 {unknownSourceAlarm} 未找到对应报警配置。";
            return false;
        }

        // Every ID in an alarm's associated variable text must be an existing SVID or DVID.
        // ParseIds never yields 0, so FirstOrDefault returning 0 means every ID was found.
        var allowedAlarmVariableIds = VariableDefinitions
            .Select(definition => definition.Svid)
            .Concat(DataVariableDefinitions.Select(definition => definition.DvId))
            .ToHashSet();
        var unknownAlarmVariableId = AlarmDefinitions
            .SelectMany(definition => ParseIds(definition.AssociatedVariableIdsText))
            .FirstOrDefault(variableId => !allowedAlarmVariableIds.Contains(variableId));
        if (unknownAlarmVariableId != 0)
        {
            message = $"报警关联变量 VID {unknownAlarmVariableId} 未找到对应 SVID/DVID。";
            return false;
        }

        message = string.Empty;
        return true;
    }

    private bool TryValidateConnections(out string message)
    {
        // An empty list fails with the same message that Save shows when no host row exists.
        if (Connections.Count == 0)
        {
            message = "至少需要配置 1 条 SECS/GEM Host 连接。";
            return false;
        }

        // Exactly one EAP row is required. This is what allows Save to use SingleOrDefault without
        // risk of it throwing.
        var hostConnectionCount = Connections.Count(connection => connection.Purpose == SecsGemConnectionPurpose.Eap);
        if (hostConnectionCount != 1)
        {
            message = "必须且只能配置 1 条 EAP Host 连接。";
            return false;
        }

        // The rows are checked in list order. The first field that fails ends the check, and its
        // connection ID appears in the message.
        foreach (var connection in Connections)
        {
            if (string.IsNullOrWhiteSpace(connection.ConnectionId))
            {
                message = "连接 ID 不能为空。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(connection.Host))
            {
                message = $"{connection.ConnectionId} 的 Host 不能为空。";
                return false;
            }

            if (connection.Port is < 1 or > 65535)
            {
                message = $"{connection.ConnectionId} 的 Port 必须在 1 到 65535 之间。";
                return false;
            }

            if (connection.DeviceId is < 0 or > 65535)
            {
                message = $"{connection.ConnectionId} 的 DeviceId 必须在 0 到 65535 之间。";
                return false;
            }

            // Every timer and the linktest interval must be strictly positive. A value of 0 fails.
            if (connection.ConnectTimeoutSeconds <= 0
                || connection.T3Seconds <= 0
                || connection.T5Seconds <= 0
                || connection.T6Seconds <= 0
                || connection.T7Seconds <= 0
                || connection.T8Seconds <= 0
                || connection.LinktestIntervalSeconds <= 0)
            {
                message = $"{connection.ConnectionId} 的所有超时时间和 Linktest 间隔必须大于 0 秒。";
                return false;
            }

            if (connection.MaxFrameLength <= 0)
            {
                message = $"{connection.ConnectionId} 的 MaxFrameLength 必须大于 0。";
                return false;
            }
        }

        // IDs are compared after trimming and without regard to case, so "Abc" and " abc " count
        // as duplicates.
        var duplicateId = Connections
            .GroupBy(connection => connection.ConnectionId.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateId is not null)
        {
            message = $"连接 ID {duplicateId} 重复。";
            return false;
        }

        // Only enabled passive rows (IsActive false) are checked, keyed by upper-cased host and
        // port; "localhost:5000" and "LOCALHOST:5000" collide. Active rows and disabled rows may
        // share an endpoint.
        var duplicateListenEndpoint = Connections
            .Where(connection => connection.Enabled && !connection.IsActive)
            .GroupBy(connection => $"{connection.Host.Trim().ToUpperInvariant()}:{connection.Port}")
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicateListenEndpoint is not null)
        {
            message = $"Passive 监听地址 {duplicateListenEndpoint} 重复。";
            return false;
        }

        message = string.Empty;
        return true;
    }

    private bool TryValidateAsciiTexts(out string message)
    {
        // The page-level identity fields are checked first, then each collection in the same order
        // as the Save record.
        if (!IsAsciiText(Mdln))
        {
            message = "MDLN 只能使用 ASCII 字符，SECS/GEM 不支持中文。";
            return false;
        }

        if (!IsAsciiText(SoftRev))
        {
            message = "SOFTREV 只能使用 ASCII 字符，SECS/GEM 不支持中文。";
            return false;
        }

        foreach (var connection in Connections)
        {
            // Each call overwrites `message`. Because || stops at the first failing call, the
            // message left is the one from the field that failed.
            if (!TryValidateAsciiText($"连接 {connection.ConnectionId} ID", connection.ConnectionId, out message)
                || !TryValidateAsciiText($"连接 {connection.ConnectionId} Host", connection.Host, out message))
            {
                return false;
            }
        }

        foreach (var definition in VariableDefinitions)
        {
            if (!TryValidateAsciiText($"变量 VID {definition.Svid} 名称", definition.Name, out message)
                || !TryValidateAsciiText($"变量 VID {definition.Svid} 值", definition.Value, out message)
                || !TryValidateAsciiText($"变量 VID {definition.Svid} 单位", definition.Units, out message))
            {
                return false;
            }
        }

        foreach (var definition in ReportDefinitions)
        {
            if (!TryValidateAsciiText($"报告 RPTID {definition.RptId} 名称", definition.Name, out message))
            {
                return false;
            }
        }

        foreach (var definition in EventDefinitions)
        {
            if (!TryValidateAsciiText($"事件 CEID {definition.CeId} 名称", definition.Name, out message)
                || !TryValidateAsciiText($"事件 CEID {definition.CeId} 手动变量覆盖", definition.VariablesText, out message))
            {
                return false;
            }
        }

        foreach (var definition in AlarmDefinitions)
        {
            if (!TryValidateAsciiText($"报警 ALID {definition.AlId} 名称", definition.Name, out message)
                || !TryValidateAsciiText($"报警 ALID {definition.AlId} 设备报警", definition.SourceAlarmId, out message)
                || !TryValidateAsciiText($"报警 ALID {definition.AlId} ALTX", definition.AlarmText, out message))
            {
                return false;
            }
        }

        foreach (var definition in DataVariableDefinitions)
        {
            if (!TryValidateAsciiText($"数据变量 DVID {definition.DvId} 名称", definition.Name, out message)
                || !TryValidateAsciiText($"数据变量 DVID {definition.DvId} 值", definition.Value, out message)
                || !TryValidateAsciiText($"数据变量 DVID {definition.DvId} 单位", definition.Units, out message))
            {
                return false;
            }
        }

        foreach (var definition in EquipmentConstantDefinitions)
        {
            if (!TryValidateAsciiText($"设备常量 ECID {definition.EcId} 名称", definition.Name, out message)
                || !TryValidateAsciiText($"设备常量 ECID {definition.EcId} 单位", definition.Units, out message)
                || !TryValidateAsciiText($"设备常量 ECID {definition.EcId} 默认值", definition.DefaultValue, out message)
                || !TryValidateAsciiText($"设备常量 ECID {definition.EcId} 当前值", definition.CurrentValue, out message)
                || !TryValidateAsciiText($"设备常量 ECID {definition.EcId} 最小值", definition.MinimumValue, out message)
                || !TryValidateAsciiText($"设备常量 ECID {definition.EcId} 最大值", definition.MaximumValue, out message))
            {
                return false;
            }
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The field label names the row and field, so the user can find the offending entry.
    /// </summary>
    private static bool TryValidateAsciiText(string fieldName, string value, out string message)
    {
        if (!IsAsciiText(value))
        {
            message = $"{fieldName} 只能使用 ASCII 字符，SECS/GEM 不支持中文。";
            return false;
        }

        message = string.Empty;
        return true;
    }

    private static bool IsAsciiText(string value)
    {
        // True when every character is at most 127, so an empty string passes.
        return value.All(character => character <= 127);
    }
}
