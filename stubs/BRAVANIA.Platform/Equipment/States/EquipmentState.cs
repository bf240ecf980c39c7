// Stand-in for the platform's equipment state and state machine; not part of the plug-in.
namespace BRAVANIA.Equipment.States;

public enum EquipmentState
{
    Init
}

public interface IEquipmentStateMachine
{
    EquipmentState CurrentState { get; }
}
