// Stand-in for the platform's variable services; not part of the plug-in.
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>The plug-in only takes it as a dependency.</summary>
public interface IVariableService
{
}

public interface IVariableSelectionService
{
    /// <summary>Shows the variable picker; null when it is cancelled.</summary>
    VariableSelectionResult? Select(VariableSelectionRequest request);
}
