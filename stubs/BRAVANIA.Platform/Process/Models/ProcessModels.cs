// Stand-in for the platform's process models; not part of the plug-in.
namespace BRAVANIA.Process.Models;

public enum ProcessStatus
{
    Preparing,
    Running,
    Paused,
    Resuming,
    Cancelling,
    Completed,
    Failed,
    Cancelled
}

/// <summary>A chamber's current execution.</summary>
public sealed record ProcessExecutionContext(Guid ExecutionId, string RecipeName, ProcessStatus Status);

public sealed record ProcessExecutionResult(Guid ExecutionId, bool Success, string? ErrorMessage = null);
