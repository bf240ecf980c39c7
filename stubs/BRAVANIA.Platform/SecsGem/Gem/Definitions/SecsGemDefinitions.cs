// Stand-in for the SECS/GEM library's GEM definitions (SV, DV, EC, report, event, alarm, mapping); not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Definitions;

public sealed class SecsGemVariableDef
{
    public uint Svid { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = SecsGemValueTypes.U4;
    public string Units { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string ValueSource { get; set; } = SecsGemValueSources.FixedConstant;
    public string ValueVariablePath { get; set; } = string.Empty;
    public bool Writable { get; set; }
}

public sealed class SecsGemDataVariableDef
{
    public uint DvId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = SecsGemValueTypes.U4;
    public string Units { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string ValueSource { get; set; } = SecsGemValueSources.FixedConstant;
    public string ValueVariablePath { get; set; } = string.Empty;
}

public sealed class SecsGemEquipmentConstantDef
{
    public uint EcId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = SecsGemValueTypes.U4;
    public string Units { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public string CurrentValue { get; set; } = string.Empty;
    public string CurrentValueSource { get; set; } = SecsGemValueSources.FixedConstant;
    public string CurrentValueVariablePath { get; set; } = string.Empty;
    public string MinimumValue { get; set; } = string.Empty;
    public string MaximumValue { get; set; } = string.Empty;
}

/// <summary>A report: RPTID and its variable ids as text ("2001,2002").</summary>
public sealed class SecsGemReportDef
{
    public uint RptId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string VariableIdsText { get; set; } = string.Empty;
}

public sealed class SecsGemEventDef
{
    public bool Enabled { get; set; } = true;
    public uint CeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint DataId { get; set; }
    public uint RptId { get; set; }
    public string LinkedReportIdsText { get; set; } = string.Empty;
    public string VariablesText { get; set; } = string.Empty;
}

public sealed class SecsGemAlarmDef
{
    public bool Enabled { get; set; } = true;
    public uint AlId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AlarmText { get; set; } = string.Empty;
    public string SourceAlarmId { get; set; } = string.Empty;
    public string AssociatedVariableIdsText { get; set; } = string.Empty;
}

/// <summary>Maps a platform event (type and key, e.g. "ProcessStateChanged"/"Started") to a CEID or ALID.</summary>
public sealed class SecsGemBusinessEventMapping
{
    public bool Enabled { get; set; } = true;
    public string EventType { get; set; } = string.Empty;
    public string EventKey { get; set; } = string.Empty;
    public uint CeId { get; set; }
    public uint AlarmId { get; set; }
}
