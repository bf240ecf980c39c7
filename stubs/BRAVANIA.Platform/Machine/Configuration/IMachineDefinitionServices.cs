// Stand-in for the platform's machine definition interfaces; not part of the plug-in.
namespace BRAVANIA.Machine.Configuration;

public interface IActiveMachineDefinition
{
    MachineDefinition Capture();
}

public interface IMachineDocument
{
    MachineDefinitionEdit BeginEdit();

    /// <summary>Writes the edit's definition and returns the new baseline.</summary>
    MachineDefinition Save(MachineDefinitionEdit edit);
}
