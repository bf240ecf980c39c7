// Stand-in for the platform's variable selection request and result; not part of the plug-in.
using BRAVANIA.Core.Resources;

namespace BRAVANIA.Variable.Models;

public sealed class VariableSelectionRequest
{
    public string Title { get; init; } = string.Empty;

    public bool IncludeGlobalVariables { get; init; }

    public bool IncludeReadOnly { get; init; }

    /// <summary>Items listed besides the platform's variables, e.g. flow variables.</summary>
    public IReadOnlyList<ResourceSelectionItem> AdditionalItems { get; init; } = [];

    public IReadOnlyList<string> CurrentPaths { get; init; } = [];
}

public sealed class VariableSelectionResult
{
    public ResourceSelectionItem? SelectedItem { get; init; }
}
