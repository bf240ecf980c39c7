// Stand-in for the platform's flow workspace, project host and project model; not part of the plug-in.
namespace BRAVANIA.Flow.Abstractions;

public interface IFlowWorkspace
{
    /// <summary>The project open in the flow editor, or null.</summary>
    FlowProject? CurrentProject { get; }
}

public interface IFlowProjectHost
{
    FlowProject? CurrentProject { get; }
}

public sealed class FlowProject
{
    public List<FlowStation> Stations { get; init; } = [];
}

public sealed class FlowStation
{
    public string Name { get; init; } = string.Empty;

    public List<FlowVariableGroup> LocalVariables { get; init; } = [];
}

public sealed class FlowVariableGroup
{
    public string Name { get; init; } = string.Empty;

    public List<FlowVariable> Variables { get; init; } = [];
}

public sealed class FlowVariable
{
    public string Name { get; init; } = string.Empty;

    public string DataType { get; init; } = string.Empty;

    public object? Value { get; init; }

    public object? DefaultValue { get; init; }
}
