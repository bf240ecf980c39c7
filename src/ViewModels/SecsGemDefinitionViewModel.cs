/*
 * These view models turn SECS/GEM session contexts and stored definitions into list options and
 * editable grid rows for the UI. Option classes copy what they need from a context or definition
 * in their constructor. They expose it mostly read-only, with ToString returning the display text
 * for list controls. Row classes copy a definition into private fields, raise change notifications
 * through SetProperty when edited, and build a new definition from their current values in
 * ToModel. The EC row keeps its value source choice and its variable fields consistent, and the
 * report row raises its own event when its variable ID text changes.
 */
using CommunityToolkit.Mvvm.Input;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Standards;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Automation.SecsGem.ViewModels;

/// <summary>日志连接过滤菜单项。</summary>
public sealed class SecsGemLogConnectionFilterViewModel
{
    /// <summary>初始化日志连接过滤菜单项。</summary>
    public SecsGemLogConnectionFilterViewModel(SecsGemLogConnectionFilterKind kind, string connectionId, string displayName)
    {
        // Values are stored exactly as passed; no check is made for null or empty connection IDs
        // or display names.
        Kind = kind;
        ConnectionId = connectionId;
        DisplayName = displayName;
    }

    /// <summary>获取筛选类型。</summary>
    public SecsGemLogConnectionFilterKind Kind { get; }

    /// <summary>获取连接标识。</summary>
    public string ConnectionId { get; }

    /// <summary>获取菜单显示文本。</summary>
    public string DisplayName { get; }

    /// <summary>转换为菜单文本。</summary>
    public override string ToString() => DisplayName;
}

/// <summary>日志调试连接选项。</summary>
public sealed class SecsGemConnectionOptionViewModel
{
    /// <summary>
    /// Connection ID, purpose, session and endpoint are read once here, so this option does not
    /// follow later changes to the context's options.
    /// </summary>
    public SecsGemConnectionOptionViewModel(ISecsGemSessionContext context)
    {
        ConnectionId = context.ConnectionId;
        Purpose = context.Options.Purpose;
        Session = context.Session;
        // The endpoint is the host and port joined by a colon: host EQ1 and port 5000 give
        // "EQ1:5000".
        Endpoint = $"{context.Options.Host}:{context.Options.Port}";
        // Only the Eap purpose gets the fixed "EAP Host" label; every other purpose value is
        // labelled as an RFID host.
        DisplayName = Purpose == SecsGemConnectionPurpose.Eap
            ? $"EAP Host / {Endpoint}"
            : CreateRfidDisplayName(ConnectionId, Endpoint);
    }

    public string ConnectionId { get; }

    public SecsGemConnectionPurpose Purpose { get; }

    public ISecsGemSession Session { get; }

    public string Endpoint { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    /// <summary>
    /// The number is shown only when the ID starts with "RfidHost" in any letter case and the rest
    /// parses as an int. "rfidhost2" with "EQ1:5000" gives "RFID Host 2 / EQ1:5000". "RfidHostA",
    /// "RfidHost" alone (the rest is empty) or "Eap" give "RFID Host / EQ1:5000".
    /// </summary>
    private static string CreateRfidDisplayName(string connectionId, string endpoint)
    {
        // The && short-circuits, so the slice after the prefix is taken only once StartsWith has
        // confirmed the ID is long enough for it.
        return connectionId.StartsWith("RfidHost", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(connectionId["RfidHost".Length..], out int index)
            ? $"RFID Host {index} / {endpoint}"
            : $"RFID Host / {endpoint}";
    }
}

/// <summary>
/// Pairs an RFID protocol enum value with the label shown for it in a selector.
/// </summary>
public sealed class SecsGemRfidProtocolOptionViewModel
{
    public SecsGemRfidProtocolOptionViewModel(RfidProtocolKind value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public RfidProtocolKind Value { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    /// <summary>
    /// Both labels are computed once, when the static list is first initialized. Every caller
    /// shares the same two-entry list, and the labels are not looked up again afterwards.
    /// </summary>
    public static IReadOnlyList<SecsGemRfidProtocolOptionViewModel> All { get; } =
    [
        new(RfidProtocolKind.Vco, BRAVANIA.UI.Foundation.Localization.Loc.T("SecsGem.Debug.ProtocolStandardS14", "标准 S14")),
        new(RfidProtocolKind.DaodaS18, BRAVANIA.UI.Foundation.Localization.Loc.T("SecsGem.Debug.ProtocolDaodaS18", "道达 S18"))
    ];
}

/// <summary>
/// Unlike the read-only connection option, this one lets the RFID protocol be edited, with change
/// notification.
/// </summary>
public sealed class SecsGemRfidConnectionOptionViewModel : ObservableObject
{
    private RfidProtocolKind _rfidProtocol;

    public SecsGemRfidConnectionOptionViewModel(ISecsGemSessionContext context)
    {
        ConnectionId = context.ConnectionId;
        Endpoint = $"{context.Options.Host}:{context.Options.Port}";
        DisplayName = CreateDisplayName(context.ConnectionId, Endpoint);
        // The protocol starts from the context's options; setting RfidProtocol later changes only
        // this field, not the context.
        _rfidProtocol = context.Options.RfidProtocol;
    }

    public string ConnectionId { get; }

    public string Endpoint { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    public RfidProtocolKind RfidProtocol
    {
        get => _rfidProtocol;
        set => SetProperty(ref _rfidProtocol, value);
    }

    /// <summary>
    /// Applies the same naming rule as the connection option's CreateRfidDisplayName. If only one
    /// of them is changed, the two lists label the same connection differently.
    /// </summary>
    private static string CreateDisplayName(string connectionId, string endpoint)
    {
        return connectionId.StartsWith("RfidHost", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(connectionId["RfidHost".Length..], out int index)
            ? $"RFID Host {index} / {endpoint}"
            : $"RFID Host / {endpoint}";
    }
}

/// <summary>标准消息列表选项。</summary>
public sealed class SecsGemStandardMessageOptionViewModel
{
    public SecsGemStandardMessageOptionViewModel(GemMessageDef definition)
    {
        Stream = definition.Stream;
        Function = definition.Function;
        Code = definition.Code;
        Name = definition.Name;
        DisplayName = definition.DisplayName;
        // Odd function numbers count as primary messages. Function 1 gives true; functions 0 and 2
        // give false.
        IsPrimary = definition.Function % 2 == 1;
    }

    public byte Stream { get; }

    public byte Function { get; }

    public string Code { get; }

    public string Name { get; }

    public string DisplayName { get; }

    public bool IsPrimary { get; }
}

/// <summary>事件定义列表选项。</summary>
public sealed class SecsGemEventDefOptionViewModel : ObservableObject
{
    private bool _isSelected;

    public SecsGemEventDefOptionViewModel(SecsGemEventDef definition)
    {
        CeId = definition.CeId;
        // A null, empty or whitespace name falls back to the CEID. CeId 100 with name " " gives
        // Name "CEID 100" and DisplayName "100 - CEID 100".
        Name = string.IsNullOrWhiteSpace(definition.Name) ? $"CEID {definition.CeId}" : definition.Name;
        DataId = definition.DataId;
        RptId = definition.RptId;
        VariablesText = definition.VariablesText;
    }

    /// <summary>
    /// Selection is the only state that can change; every other value is fixed at construction.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public uint CeId { get; }

    public string Name { get; }

    public uint DataId { get; }

    public uint RptId { get; }

    public string VariablesText { get; }

    public string DisplayName => $"{CeId} - {Name}";
}

/// <summary>警报定义列表选项。</summary>
public sealed class SecsGemAlarmDefOptionViewModel : ObservableObject
{
    private bool _isSelected;

    public SecsGemAlarmDefOptionViewModel(SecsGemAlarmDef definition)
    {
        AlId = definition.AlId;
        // Same fallback as the event option: ALID 5 with an empty name gives Name "ALID 5" and
        // DisplayName "5 - ALID 5".
        Name = string.IsNullOrWhiteSpace(definition.Name) ? $"ALID {definition.AlId}" : definition.Name;
        AlarmText = definition.AlarmText;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public uint AlId { get; }

    public string Name { get; }

    public string AlarmText { get; }

    public string DisplayName => $"{AlId} - {Name}";
}

/// <summary>DVID 定义行。</summary>
public sealed class SecsGemDvDefRowViewModel : SecsGemValueSrcRowViewModelBase
{
    private uint _dvId;

    /// <summary>
    /// Only the DVID is kept in this class. Name, value, variable path, value source, type and
    /// units go to the base class through InitializeSharedFields.
    /// </summary>
    public SecsGemDvDefRowViewModel(SecsGemDataVariableDef definition)
    {
        _dvId = definition.DvId;
        InitializeSharedFields(
            definition.Name,
            definition.Value,
            definition.ValueVariablePath,
            definition.ValueSource,
            definition.Type,
            definition.Units);
    }

    public uint DvId
    {
        get => _dvId;
        set => SetProperty(ref _dvId, value);
    }

    /// <summary>
    /// The shared fields are read back through the base class properties, so edits made in the grid
    /// appear in the returned definition.
    /// </summary>
    public SecsGemDataVariableDef ToModel()
    {
        return new SecsGemDataVariableDef
        {
            DvId = DvId,
            Name = Name,
            Value = Value,
            ValueSource = ValueSource,
            ValueVariablePath = ValueVariablePath,
            Type = Type,
            Units = Units
        };
    }
}

/// <summary>EC 定义行。</summary>
public sealed class SecsGemEcDefRowViewModel : ObservableObject
{
    private uint _equipmentConstantId;
    private string _name = string.Empty;
    /// <summary>
    /// These initializers are overwritten by the constructor. They only describe the defaults the
    /// fields start from before it runs.
    /// </summary>
    private string _type = SecsGemValueTypes.U4;
    private string _units = string.Empty;
    private string _defaultValue = string.Empty;
    private string _currentValue = string.Empty;
    private string _currentValueVariablePath = string.Empty;
    /// <summary>
    /// This field is not loaded from the definition and is not written by ToModel. It starts empty
    /// and is cleared again when the source switches to fixed constant.
    /// </summary>
    private string _currentValueVariableCurrentValue = string.Empty;
    private SecsGemValueSourceOptionViewModel _selectedCurrentValueSource =
        SecsGemValueSourceOptionViewModel.FromValue(SecsGemValueSources.FixedConstant);
    private string _minimumValue = string.Empty;
    private string _maximumValue = string.Empty;

    public SecsGemEcDefRowViewModel(SecsGemEquipmentConstantDef definition)
    {
        _equipmentConstantId = definition.EcId;
        _name = definition.Name;
        _type = definition.Type;
        _units = definition.Units;
        _defaultValue = definition.DefaultValue;
        _currentValue = definition.CurrentValue;
        _currentValueVariablePath = definition.CurrentValueVariablePath;
        // FromValue maps the stored source string to an option object. CurrentValueSource later
        // reads that option's Value back when saving.
        _selectedCurrentValueSource = SecsGemValueSourceOptionViewModel.FromValue(definition.CurrentValueSource);
        _minimumValue = definition.MinimumValue;
        _maximumValue = definition.MaximumValue;
    }

    public uint EcId
    {
        get => _equipmentConstantId;
        set => SetProperty(ref _equipmentConstantId, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    public string Units
    {
        get => _units;
        set => SetProperty(ref _units, value);
    }

    public string DefaultValue
    {
        get => _defaultValue;
        set => SetProperty(ref _defaultValue, value);
    }

    public string CurrentValue
    {
        get => _currentValue;
        set => SetProperty(ref _currentValue, value);
    }

    public string CurrentValueVariablePath
    {
        get => _currentValueVariablePath;
        set => SetProperty(ref _currentValueVariablePath, value);
    }

    public string CurrentValueVariableCurrentValue
    {
        get => _currentValueVariableCurrentValue;
        set => SetProperty(ref _currentValueVariableCurrentValue, value);
    }

    /// <summary>
    /// This is a string view over SelectedCurrentValueSource. Its setter goes through that
    /// property, so the clearing and notifications there apply to both entry points.
    /// </summary>
    public string CurrentValueSource
    {
        get => SelectedCurrentValueSource.Value;
        set => SelectedCurrentValueSource = SecsGemValueSourceOptionViewModel.FromValue(value);
    }

    public bool IsFixedConstant => CurrentValueSource == SecsGemValueSources.FixedConstant;

    public bool IsVariableSource => !IsFixedConstant;

    public SecsGemValueSourceOptionViewModel SelectedCurrentValueSource
    {
        get => _selectedCurrentValueSource;
        set
        {
            // A null selection is replaced with FromValue(null) before storing. The block below
            // runs only when SetProperty reports a change.
            if (SetProperty(ref _selectedCurrentValueSource, value ?? SecsGemValueSourceOptionViewModel.FromValue(null)))
            {
                // Switching to a fixed constant clears both variable fields, so ToModel does not
                // save a stale variable path next to a constant source.
                if (IsFixedConstant)
                {
                    CurrentValueVariablePath = string.Empty;
                    CurrentValueVariableCurrentValue = string.Empty;
                }

                // These three properties have no backing fields of their own and are derived from
                // the selection. Without these calls, bound controls would keep showing the old
                // source and visibility.
                OnPropertyChanged(nameof(CurrentValueSource));
                OnPropertyChanged(nameof(IsFixedConstant));
                OnPropertyChanged(nameof(IsVariableSource));
            }
        }
    }

    /// <summary>
    /// Both option lists return shared static instances, so every row binds to the same lists.
    /// </summary>
    public IReadOnlyList<SecsGemValueSourceOptionViewModel> ValueSourceOptions =>
        SecsGemValueSourceOptionViewModel.All;

    public IReadOnlyList<SecsGemTypeOptionViewModel> TypeOptions =>
        SecsGemTypeOptionViewModel.All;

    public string MinimumValue
    {
        get => _minimumValue;
        set => SetProperty(ref _minimumValue, value);
    }

    public string MaximumValue
    {
        get => _maximumValue;
        set => SetProperty(ref _maximumValue, value);
    }

    /// <summary>
    /// CurrentValueVariableCurrentValue is deliberately not part of the returned definition; all
    /// other editable fields are copied as they stand.
    /// </summary>
    public SecsGemEquipmentConstantDef ToModel()
    {
        return new SecsGemEquipmentConstantDef
        {
            EcId = EcId,
            Name = Name,
            Type = Type,
            Units = Units,
            DefaultValue = DefaultValue,
            CurrentValue = CurrentValue,
            CurrentValueSource = CurrentValueSource,
            CurrentValueVariablePath = CurrentValueVariablePath,
            MinimumValue = MinimumValue,
            MaximumValue = MaximumValue
        };
    }
}

/// <summary>事件定义行。</summary>
public sealed class SecsGemEventDefRowViewModel : ObservableObject
{
    private bool _enabled;
    private uint _collectionEventId;
    private uint _dataId;
    private uint _reportId;
    private string _name = string.Empty;
    private string _linkedRptIdsText = string.Empty;
    private string _variablesText = string.Empty;

    /// <summary>
    /// Every field, including Enabled and the linked report text, is copied so that ToModel can
    /// round-trip an unedited row unchanged.
    /// </summary>
    public SecsGemEventDefRowViewModel(SecsGemEventDef definition)
    {
        _enabled = definition.Enabled;
        _collectionEventId = definition.CeId;
        _name = definition.Name;
        _dataId = definition.DataId;
        _reportId = definition.RptId;
        _linkedRptIdsText = definition.LinkedReportIdsText;
        _variablesText = definition.VariablesText;
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public uint CeId
    {
        get => _collectionEventId;
        set => SetProperty(ref _collectionEventId, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public uint DataId
    {
        get => _dataId;
        set => SetProperty(ref _dataId, value);
    }

    public uint RptId
    {
        get => _reportId;
        set => SetProperty(ref _reportId, value);
    }

    public string LinkedReportIdsText
    {
        get => _linkedRptIdsText;
        set => SetProperty(ref _linkedRptIdsText, value);
    }

    public string VariablesText
    {
        get => _variablesText;
        set => SetProperty(ref _variablesText, value);
    }

    /// <summary>
    /// Returns a new definition built from the current field values rather than updating the one
    /// passed to the constructor.
    /// </summary>
    public SecsGemEventDef ToModel()
    {
        return new SecsGemEventDef
        {
            Enabled = Enabled,
            CeId = CeId,
            Name = Name,
            DataId = DataId,
            RptId = RptId,
            LinkedReportIdsText = LinkedReportIdsText,
            VariablesText = VariablesText
        };
    }
}

/// <summary>报告定义行。</summary>
public sealed class SecsGemReportDefRowViewModel : ObservableObject
{
    private uint _reportId;
    private string _name = string.Empty;
    private string _variableIdsText = string.Empty;

    /// <summary>
    /// Fields are set directly here, so VariableIdsTextChanged is not raised while the row is being
    /// built.
    /// </summary>
    public SecsGemReportDefRowViewModel(SecsGemReportDef definition)
    {
        _reportId = definition.RptId;
        _name = definition.Name;
        _variableIdsText = definition.VariableIdsText;
    }

    public uint RptId
    {
        get => _reportId;
        set => SetProperty(ref _reportId, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string VariableIdsText
    {
        get => _variableIdsText;
        set
        {
            // VariableIdsTextChanged fires only when SetProperty reports a change, so assigning
            // the same text again does not notify listeners.
            if (SetProperty(ref _variableIdsText, value))
            {
                VariableIdsTextChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Raised with no arguments. Listeners must read VariableIdsText themselves; with no listeners
    /// the null-conditional invoke does nothing.
    /// </summary>
    public event Action? VariableIdsTextChanged;

    /// <summary>
    /// Builds a new report definition from the current ID, name and variable ID text.
    /// </summary>
    public SecsGemReportDef ToModel()
    {
        return new SecsGemReportDef
        {
            RptId = RptId,
            Name = Name,
            VariableIdsText = VariableIdsText
        };
    }
}
