// Stand-in for the platform's device part tree; not part of the plug-in.
using BRAVANIA.Equipment.States;

namespace BRAVANIA.Equipment.Parts;

public interface IDevicePartTree
{
    /// <summary>The equipment-level part.</summary>
    IDevicePart Current { get; }
}

public interface IDevicePart
{
    IEquipmentStateMachine StateMachine { get; }
}
