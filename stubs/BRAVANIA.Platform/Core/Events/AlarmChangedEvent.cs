// Stand-in for the platform's alarm-changed event; not part of the plug-in.
using BRAVANIA.Core.Models;

namespace BRAVANIA.Core.Events;

public sealed class AlarmChangedEvent(AlarmChangeKind kind, Alarm after) : BRAVANIAEventBase
{
    public AlarmChangeKind Kind { get; } = kind;

    /// <summary>The alarm as it is after the change.</summary>
    public Alarm After { get; } = after;
}
