// Stand-in for the platform's machine definition edit session; not part of the plug-in.
namespace BRAVANIA.Machine.Configuration;

/// <summary>Definition is the working copy; Baseline is the definition as last read or saved.</summary>
public sealed record MachineDefinitionEdit(MachineDefinition Definition, MachineDefinition Baseline);
