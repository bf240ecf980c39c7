// Stand-in for the SECS/GEM library's process-program store contract (S7); not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface IProcessProgramStore
{
    Task<ProcessProgramRecord?> FindAsync(string ppid, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProcessProgramRecord>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(string ppid, string body, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string ppid, CancellationToken cancellationToken = default);
}

/// <summary>A process program: its PPID, body and when it was last written.</summary>
public sealed record ProcessProgramRecord(string Ppid, string Body, DateTimeOffset UpdatedAt);
