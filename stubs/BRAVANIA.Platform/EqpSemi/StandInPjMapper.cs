// Stand-in for an equipment model's process-job mapper (for the example host and tests); not part of the plug-in.
using System.Collections.Concurrent;

namespace BRAVANIA.EqpSemi.Jobs;

/// <summary>Accepts every request (or those canMap accepts) and maps it to a Semi job with the same id.</summary>
public sealed class StandInPjMapper(Func<PjRequest, bool>? canMap = null) : IPjMapper
{
    private readonly ConcurrentQueue<PjRequest> _requests = new();

    public IReadOnlyList<PjRequest> Requests => [.. _requests];

    public bool CanMap(PjRequest request) => canMap?.Invoke(request) ?? true;

    public Task<PjMapResult> MapAsync(PjRequest request, CancellationToken ct = default)
    {
        _requests.Enqueue(request);
        return Task.FromResult(new PjMapResult(true, new SemiJob(request.ProcessJobId)));
    }
}
