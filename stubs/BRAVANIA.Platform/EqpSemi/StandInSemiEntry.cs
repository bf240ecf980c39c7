// Stand-in for the platform's Semi entry (for the example host and tests): runs each job to Complete; not part of the plug-in.
using System.Collections.Concurrent;

namespace BRAVANIA.EqpSemi.Jobs;

/// <summary>
/// RunAsync waits runTime and reports Complete; StopAsync and AbortAsync are accepted and report
/// Aborted. Every call is recorded in Calls as "run:PJ1", "stop:PJ1" or "abort:PJ1".
/// </summary>
public sealed class StandInSemiEntry(TimeSpan runTime = default) : ISemiEntry
{
    private readonly ConcurrentQueue<string> _calls = new();

    public IReadOnlyList<string> Calls => [.. _calls];

    public async Task<SemiJobResult> RunAsync(SemiJob job, CancellationToken ct = default)
    {
        _calls.Enqueue($"run:{job.ProcessJobId}");
        if (runTime > TimeSpan.Zero)
            await Task.Delay(runTime, ct).ConfigureAwait(false);
        return new SemiJobResult(true, SemiJobStatus.Complete);
    }

    public Task<SemiJobResult> StopAsync(string processJobId, string commandId, string correlationId, CancellationToken ct = default)
    {
        _calls.Enqueue($"stop:{processJobId}");
        return Task.FromResult(new SemiJobResult(true, SemiJobStatus.Aborted));
    }

    public Task<SemiJobResult> AbortAsync(string processJobId, string commandId, string correlationId, CancellationToken ct = default)
    {
        _calls.Enqueue($"abort:{processJobId}");
        return Task.FromResult(new SemiJobResult(true, SemiJobStatus.Aborted));
    }
}
