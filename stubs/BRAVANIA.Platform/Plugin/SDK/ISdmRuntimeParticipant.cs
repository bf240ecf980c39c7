// Stand-in for the platform's runtime participant contract; not part of the plug-in.
namespace BRAVANIA.Plugin.SDK;

/// <summary>The host runs InitializeAsync, StartAsync, OnApplicationReadyAsync and, at shutdown, StopAsync.</summary>
public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);

    Task StartAsync(CancellationToken ct);

    Task OnApplicationReadyAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}

public enum RuntimeCriticality
{
    NonCritical
}

public sealed class RuntimeParticipantDescriptor(
    string id,
    string displayName,
    RuntimeCriticality criticality,
    IReadOnlyList<string> dependsOn)
{
    public string Id { get; } = id;

    public string DisplayName { get; } = displayName;

    public RuntimeCriticality Criticality { get; } = criticality;

    public IReadOnlyList<string> DependsOn { get; } = dependsOn;
}
