// Stand-in for the platform's Semi job contracts (entry, process-job mapper, requests, results); not part of the plug-in.
namespace BRAVANIA.EqpSemi.Jobs;

public enum SemiJobStatus
{
    Complete,
    Aborted
}

/// <summary>A process job as the host's SECS/GEM plug-in hands it to the equipment model.</summary>
public sealed record PjRequest(
    string ProcessJobId,
    string CarrierId,
    IReadOnlyList<int> SlotNumbers,
    string RecipeId,
    IReadOnlyDictionary<string, string> RecipeParameters);

/// <summary>An equipment job the Semi entry runs.</summary>
public sealed record SemiJob(string ProcessJobId);

public sealed record PjMapResult(bool Accepted, SemiJob? Job, string? ReasonCode = null, string? Reason = null);

public sealed record SemiJobResult(bool Accepted, SemiJobStatus Status, string? ReasonCode = null, string? Reason = null);

/// <summary>Maps a process-job request to an equipment job; exactly one mapper must accept a request.</summary>
public interface IPjMapper
{
    bool CanMap(PjRequest request);

    Task<PjMapResult> MapAsync(PjRequest request, CancellationToken ct = default);
}

/// <summary>The equipment's entry for running and controlling Semi jobs.</summary>
public interface ISemiEntry
{
    /// <summary>Runs the job to its end and returns its terminal status.</summary>
    Task<SemiJobResult> RunAsync(SemiJob job, CancellationToken ct = default);

    Task<SemiJobResult> StopAsync(string processJobId, string commandId, string correlationId, CancellationToken ct = default);

    Task<SemiJobResult> AbortAsync(string processJobId, string commandId, string correlationId, CancellationToken ct = default);
}
