// Stand-in for the platform's equipment-state-changed event; not part of the plug-in.
using BRAVANIA.Core.Events;

namespace BRAVANIA.Equipment.Events;

/// <summary>Signals a change; the new state is read from the device tree.</summary>
public sealed class EqpStateChangedEvent : BRAVANIAEventBase
{
}
