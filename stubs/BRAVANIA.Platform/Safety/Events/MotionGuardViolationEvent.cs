// Stand-in for the platform's motion-guard violation event; not part of the plug-in.
using BRAVANIA.Core.Events;

namespace BRAVANIA.Safety.Events;

public sealed class MotionGuardViolationEvent(string violationKind) : BRAVANIAEventBase
{
    public string ViolationKind { get; } = violationKind;
}
