// Stand-in for the SECS/GEM library's standards catalogue; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Standards;

/// <summary>A standard message, e.g. S1F13 "Establish Communications Request".</summary>
public sealed record GemMessageDef(byte Stream, byte Function, string Name)
{
    public string Code => $"S{Stream}F{Function}";
    public string DisplayName => $"{Code} {Name}";
}

/// <summary>A standard data item or acknowledgement code and what it means.</summary>
public sealed record GemStandardDef(string Name, string Description);

public static class GemMessageCatalog
{
    public static IReadOnlyList<GemMessageDef> All { get; } =
    [
        new(1, 1, "Are You There Request"),
        new(1, 2, "On Line Data"),
        new(1, 3, "Selected Equipment Status Request"),
        new(1, 4, "Selected Equipment Status Data"),
        new(1, 13, "Establish Communications Request"),
        new(1, 14, "Establish Communications Acknowledge"),
        new(1, 15, "Request OFF-LINE"),
        new(1, 17, "Request ON-LINE"),
        new(2, 13, "Equipment Constant Request"),
        new(2, 15, "New Equipment Constant Send"),
        new(2, 23, "Trace Initialize Send"),
        new(2, 33, "Define Report"),
        new(2, 35, "Link Event Report"),
        new(2, 37, "Enable/Disable Event Report"),
        new(2, 41, "Host Command Send"),
        new(5, 1, "Alarm Report Send"),
        new(5, 3, "Enable/Disable Alarm Send"),
        new(6, 1, "Trace Data Send"),
        new(6, 11, "Event Report Send"),
        new(7, 3, "Process Program Send"),
        new(7, 5, "Process Program Request"),
        new(7, 17, "Delete Process Program Send"),
        new(7, 19, "Current EPPD Request"),
        new(10, 3, "Terminal Display, Single"),
        new(14, 1, "GetAttr Request"),
        new(14, 5, "Carrier Read Data"),
        new(14, 7, "Carrier Status Request"),
        new(14, 9, "Create Object Request"),
        new(14, 11, "Delete Object Request"),
        new(14, 13, "Carrier Object Request"),
        new(16, 5, "PRJob Command"),
        new(16, 11, "PRJobCreateEnh"),
        new(16, 17, "PRJobDequeue"),
        new(16, 27, "Control Job Command"),
        new(18, 9, "Read ID Request"),
        new(18, 11, "Write ID Request"),
        new(18, 71, "Auto Read Event"),
        new(18, 75, "Red Button Event")
    ];
}

public static class GemStandard
{
    public static IReadOnlyList<GemStandardDef> DataNames { get; } =
    [
        new("ALCD", "Alarm code (bit 8 set = alarm set)"),
        new("ALID", "Alarm id"),
        new("CEID", "Collection event id"),
        new("DATAID", "Data id"),
        new("ECID", "Equipment constant id"),
        new("PPID", "Process program id"),
        new("RPTID", "Report id"),
        new("SVID", "Status variable id"),
        new("TRID", "Trace request id")
    ];

    public static IReadOnlyList<GemStandardDef> Acknowledgements { get; } =
    [
        new("COMMACK", "0 accepted, 1 denied"),
        new("EAC", "0 accepted, 1 denied: an ECID does not exist"),
        new("TIAACK", "0 accepted, 4 unknown SVID"),
        new("DRACK", "0 accepted, 4 RPTID already defined"),
        new("LRACK", "0 accepted, 4 CEID does not exist"),
        new("ERACK", "0 accepted, 1 CEID does not exist"),
        new("ACKC5", "0 accepted"),
        new("ACKC6", "0 accepted"),
        new("ACKC7", "0 accepted, 4 PPID not found"),
        new("ACKC10", "0 accepted for display")
    ];
}
