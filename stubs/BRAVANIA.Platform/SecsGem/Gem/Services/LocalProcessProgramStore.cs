// Stand-in for the SECS/GEM library's local process-program store; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Abstractions;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>Keeps process programs in memory by PPID (case-insensitive).</summary>
public sealed class LocalProcessProgramStore : IProcessProgramStore
{
    private readonly object _sync = new();
    private readonly Dictionary<string, ProcessProgramRecord> _programs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The settings are not needed by the in-memory store.</summary>
    public LocalProcessProgramStore(ISecsGemSettings settings)
    {
    }

    public Task<ProcessProgramRecord?> FindAsync(string ppid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ppid);
        lock (_sync) return Task.FromResult(_programs.GetValueOrDefault(ppid));
    }

    public Task<IReadOnlyList<ProcessProgramRecord>> ListAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync) return Task.FromResult<IReadOnlyList<ProcessProgramRecord>>(_programs.Values.OrderBy(record => record.Ppid, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public Task SaveAsync(string ppid, string body, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ppid);
        ArgumentNullException.ThrowIfNull(body);
        lock (_sync) _programs[ppid] = new ProcessProgramRecord(ppid, body, DateTimeOffset.Now);
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string ppid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ppid);
        lock (_sync) return Task.FromResult(_programs.Remove(ppid));
    }
}
