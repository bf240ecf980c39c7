/*
 * Serves SECS/GEM configuration read once from the active machine definition. Runtime-edited
 * values live in a separate JSON state file: the spooling switch, equipment constant current
 * values and writable variable values. Each load returns a JSON deep clone so callers cannot alter
 * the cached options, and value-bearing loads overlay the stored values onto those clones. Updates
 * clone the value state, write it, and only then swap it in, all under one lock, so a failed write
 * leaves memory unchanged. Definition edits go through the machine document: BeginEdit, ReadEdit,
 * then Save.
 */
using BRAVANIA.Core.Abstractions;
using System.IO;
using System.Text.Json;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;

namespace Plugin.Automation.SecsGem.Services;

public sealed class SecsGemSettingsService : ISecsGemSettings
{
    private readonly object _sync = new();
    private readonly IMachineDocument _document;
    private readonly SecsGemOptions _active;
    /// <summary>
    /// _values is only ever replaced with a fresh copy, never changed in place, and is read under
    /// _sync.
    /// </summary>
    private readonly IJsonStore _store; private readonly string _statePath; private ValueState _values;
    /// <summary>
    /// A null SpoolingEnabled means the configured value applies; the two dictionaries are keyed by
    /// ECID and SVID.
    /// </summary>
    public sealed class ValueState { public bool? SpoolingEnabled { get; set; } public Dictionary<uint,string> Constants { get; set; } = []; public Dictionary<uint,string> Variables { get; set; } = []; }
    /// <summary>
    /// Raised only for equipment constant updates, outside the lock, after the new value is
    /// written.
    /// </summary>
    public event Action<uint,string>? EquipmentConstantValueChanged;
    /// <summary>
    /// Invalid configuration makes Validate throw, so construction fails. A missing state file
    /// starts empty, while a file that is present but reads back as null throws
    /// InvalidDataException instead of being silently reset.
    /// </summary>
    public SecsGemSettingsService(IActiveMachineDefinition active,IMachineDocument document,IJsonStore store,IStoragePathService paths) { _document=document; _active=active.Capture().ReadConfiguration<SecsGemOptions>("Automation","SecsGem"); Validate(_active); _store=store; _statePath=paths.GetStatePath("secs-gem","equipment-values.json"); _values=File.Exists(_statePath)?store.ReadOrDefault<ValueState>(_statePath)??throw new InvalidDataException("SECS/GEM 状态文件损坏："+_statePath):new ValueState(); }
    /// <summary>
    /// Save validates before writing and returns the edit with its Baseline set to what the
    /// document save returned. ReadEdit applies the EAP primary view so the top-level fields mirror
    /// that connection.
    /// </summary>
    public MachineDefinitionEdit BeginEdit()=>_document.BeginEdit(); public SecsGemOptions ReadEdit(MachineDefinitionEdit edit)=>CreatePrimaryView(edit.Definition.ReadConfiguration<SecsGemOptions>("Automation","SecsGem")); public MachineDefinitionEdit Save(MachineDefinitionEdit edit,SecsGemOptions options) { Validate(options); edit.Definition.WriteConfiguration("Automation",options,"SecsGem"); return edit with{Baseline=_document.Save(edit)}; }
    /// <summary>
    /// A JSON round trip gives a deep copy, so only members that serialize survive the clone.
    /// </summary>
    private static T Clone<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    /// <summary>
    /// The stored spooling override wins over configuration: configured true with stored false
    /// yields false. SetSpoolingEnabled follows the clone, write, swap order.
    /// </summary>
    public SecsGemOptions LoadOptions() { lock(_sync) return CreatePrimaryView(Clone(_active)) with{SpoolingEnabled=_values.SpoolingEnabled??_active.SpoolingEnabled}; } public void SetSpoolingEnabled(bool enabled){lock(_sync){var values=Clone(_values);values.SpoolingEnabled=enabled;_store.WriteAtomic(_statePath,values);_values=values;}}
    /// <summary>
    /// The lookup ignores case. Validate already guarantees unique IDs ignoring case, so
    /// SingleOrDefault cannot see two matches, and an unknown ID throws InvalidDataException.
    /// </summary>
    public IReadOnlyList<SecsGemConnectionOptions> LoadConnectionOptions()=>Clone(_active.Connections); public SecsGemConnectionOptions LoadConnectionOptions(string connectionId)=>LoadConnectionOptions().SingleOrDefault(connection=>string.Equals(connection.ConnectionId,connectionId,StringComparison.OrdinalIgnoreCase))??throw new InvalidDataException("SECS/GEM 连接未配置："+connectionId);
    /// <summary>
    /// These read only _active, which is never reassigned, so they take no lock.
    /// </summary>
    public IReadOnlyList<SecsGemEventDef> LoadEventDefinitions()=>Clone(_active.EventDefinitions); public IReadOnlyList<SecsGemAlarmDef> LoadAlarmDefinitions()=>Clone(_active.AlarmDefinitions); public IReadOnlyList<SecsGemReportDef> LoadReportDefinitions()=>Clone(_active.ReportDefinitions); public IReadOnlyList<SecsGemDataVariableDef> LoadDataVariableDefinitions()=>Clone(_active.DataVariableDefinitions); public IReadOnlyList<SecsGemBusinessEventMapping> LoadBusinessEventMappings()=>Clone(_active.BusinessEventMappings);
    /// <summary>
    /// Stored values replace Value by SVID; variables without a stored entry keep their configured
    /// value.
    /// </summary>
    public IReadOnlyList<SecsGemVariableDef> LoadVariableDefinitions() { lock(_sync) { var variables=Clone(_active.VariableDefinitions); foreach(var variable in variables) if(_values.Variables.TryGetValue(variable.Svid,out var value))variable.Value=value; return variables; } }
    /// <summary>
    /// Stored values replace CurrentValue by ECID on the cloned constants.
    /// </summary>
    public IReadOnlyList<SecsGemEquipmentConstantDef> LoadEquipmentConstantDefinitions() { lock(_sync) { var constants=Clone(_active.EquipmentConstantDefinitions); foreach(var constant in constants) if(_values.Constants.TryGetValue(constant.EcId,out var value))constant.CurrentValue=value; return constants; } }
    /// <summary>
    /// An ECID absent from the configuration returns false without writing. Otherwise the value is
    /// stored as given and listeners are notified after the lock is released.
    /// </summary>
    public bool TryUpdateEquipmentConstantCurrentValue(uint ecid,string currentValue) { lock(_sync) { if(!_active.EquipmentConstantDefinitions.Any(item=>item.EcId==ecid))return false; var values=Clone(_values); values.Constants[ecid]=currentValue; _store.WriteAtomic(_statePath,values); _values=values; } EquipmentConstantValueChanged?.Invoke(ecid,currentValue); return true; }
    /// <summary>
    /// Only variables configured as Writable accept a value; unlike constants, no event is raised.
    /// </summary>
    public bool TryUpdateVariableValue(uint svid,string value) { lock(_sync) { if(!_active.VariableDefinitions.Any(item=>item.Svid==svid&&item.Writable))return false; var values=Clone(_values); values.Variables[svid]=value; _store.WriteAtomic(_statePath,values); _values=values; return true; } }
    /// <summary>
    /// Exactly one EAP-purpose connection is required, connection IDs must be unique ignoring
    /// case, and every timer except LinktestInterval must be positive; a zero LinktestInterval is
    /// allowed.
    /// </summary>
    private static void Validate(SecsGemOptions options) { if(options.Connections is null||options.Connections.Count(connection=>connection.Purpose==SecsGemConnectionPurpose.Eap)!=1)throw new InvalidDataException("SECS/GEM 必须显式配置一条 EAP 连接。"); var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var connection in options.Connections){if(string.IsNullOrWhiteSpace(connection.ConnectionId)||!ids.Add(connection.ConnectionId)||string.IsNullOrWhiteSpace(connection.Host)||connection.Port is < 1 or > 65535||connection.MaxFrameLength<=0||connection.LinktestInterval<TimeSpan.Zero||new[]{connection.ConnectTimeout,connection.T3,connection.T5,connection.T6,connection.T7,connection.T8,connection.EstablishCommunicationsTimeout}.Any(value=>value<=TimeSpan.Zero))throw new InvalidDataException("SECS/GEM 连接配置无效："+connection.ConnectionId);} if(options.MaxSpoolMessages<=0||options.EventDefinitions is null||options.AlarmDefinitions is null||options.VariableDefinitions is null||options.ReportDefinitions is null||options.DataVariableDefinitions is null||options.EquipmentConstantDefinitions is null||options.BusinessEventMappings is null)throw new InvalidDataException("SECS/GEM 定义或容量配置缺失。"); }
    /// <summary>
    /// Copies the single EAP connection onto the top-level fields; Single relies on Validate
    /// having already guaranteed exactly one.
    /// </summary>
    private static SecsGemOptions CreatePrimaryView(SecsGemOptions options) { var connection=options.Connections.Single(connection=>connection.Purpose==SecsGemConnectionPurpose.Eap); return options with{IsActive=connection.IsActive,Host=connection.Host,Port=connection.Port,DeviceId=connection.DeviceId,InitialControlMode=connection.InitialControlMode,ConnectTimeout=connection.ConnectTimeout,T3=connection.T3,T5=connection.T5,T6=connection.T6,T7=connection.T7,T8=connection.T8,EstablishCommunicationsTimeout=connection.EstablishCommunicationsTimeout,AutoReconnect=connection.AutoReconnect,LinktestInterval=connection.LinktestInterval,MaxFrameLength=connection.MaxFrameLength,AutoEnable=connection.AutoEnable,AutoAddId=connection.AutoAddId}; }
}
