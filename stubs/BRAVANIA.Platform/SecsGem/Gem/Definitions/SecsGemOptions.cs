// Stand-in for the SECS/GEM library's options records; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Models;

namespace BRAVANIA.SecsGem.Gem.Definitions;

/// <summary>One HSMS connection. Defaults: passive EAP link on 127.0.0.1:5000 with the E37 timers.</summary>
public sealed record SecsGemConnectionOptions
{
    public string ConnectionId { get; init; } = SecsGemConnectionIds.Eap;
    public bool Enabled { get; init; } = true;
    public SecsGemConnectionPurpose Purpose { get; init; } = SecsGemConnectionPurpose.Eap;
    public RfidProtocolKind RfidProtocol { get; init; } = RfidProtocolKind.Vco;
    public bool IsActive { get; init; }
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 5000;
    public ushort DeviceId { get; init; }
    public GemControlMode InitialControlMode { get; init; } = GemControlMode.OnlineRemote;
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan T3 { get; init; } = TimeSpan.FromSeconds(45);
    public TimeSpan T5 { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan T6 { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan T7 { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan T8 { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan EstablishCommunicationsTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public bool AutoReconnect { get; init; } = true;
    public TimeSpan LinktestInterval { get; init; } = TimeSpan.FromSeconds(30);
    public int MaxFrameLength { get; init; } = 1024 * 1024;
    public bool AutoEnable { get; init; } = true;
    public bool AutoAddId { get; init; }
}

/// <summary>
/// All SECS/GEM settings. The top-level connection fields mirror the EAP connection; the defaults
/// hold one EAP connection so they pass the settings validation.
/// </summary>
public sealed record SecsGemOptions
{
    public bool IsActive { get; init; }
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 5000;
    public ushort DeviceId { get; init; }
    public GemControlMode InitialControlMode { get; init; } = GemControlMode.OnlineRemote;
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan T3 { get; init; } = TimeSpan.FromSeconds(45);
    public TimeSpan T5 { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan T6 { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan T7 { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan T8 { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan EstablishCommunicationsTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public bool AutoReconnect { get; init; } = true;
    public TimeSpan LinktestInterval { get; init; } = TimeSpan.FromSeconds(30);
    public int MaxFrameLength { get; init; } = 1024 * 1024;
    public bool AutoEnable { get; init; } = true;
    public bool AutoAddId { get; init; }
    public bool AutoReleaseUploadedProcessPrograms { get; init; } = true;
    public uint ControlModeEventId { get; init; }
    public string Mdln { get; init; } = string.Empty;
    public string SoftRev { get; init; } = string.Empty;
    public bool SpoolingEnabled { get; init; }
    public int MaxSpoolMessages { get; init; } = 1000;
    public IReadOnlyList<SecsGemConnectionOptions> Connections { get; init; } = [new SecsGemConnectionOptions()];
    public IReadOnlyList<SecsGemVariableDef> VariableDefinitions { get; init; } = [];
    public IReadOnlyList<SecsGemReportDef> ReportDefinitions { get; init; } = [];
    public IReadOnlyList<SecsGemEventDef> EventDefinitions { get; init; } = [];
    public IReadOnlyList<SecsGemAlarmDef> AlarmDefinitions { get; init; } = [];
    public IReadOnlyList<SecsGemDataVariableDef> DataVariableDefinitions { get; init; } = [];
    public IReadOnlyList<SecsGemEquipmentConstantDef> EquipmentConstantDefinitions { get; init; } = [];
    public IReadOnlyList<SecsGemBusinessEventMapping> BusinessEventMappings { get; init; } = [];
}
