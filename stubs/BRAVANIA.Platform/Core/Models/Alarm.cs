// Stand-in for the platform's alarm models; not part of the plug-in.
namespace BRAVANIA.Core.Models;

/// <summary>A raised or cleared alarm instance.</summary>
public sealed record Alarm
{
    public string AlarmId { get; init; } = string.Empty;

    public AlarmMessageInfo? MessageInfo { get; init; }
}

public sealed record AlarmMessageInfo
{
    public string? DefaultText { get; init; }
}

public enum AlarmChangeKind
{
    Triggered,
    Dispositioned,
    Cleared
}

/// <summary>One configured alarm rule, as the alarm system lists them.</summary>
public sealed record AlarmCfg
{
    public string AlarmId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string DefaultText { get; init; } = string.Empty;
}
