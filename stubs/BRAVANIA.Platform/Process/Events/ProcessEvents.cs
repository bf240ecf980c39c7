// Stand-in for the platform's chamber process events; not part of the plug-in.
using BRAVANIA.Core.Events;
using BRAVANIA.Process.Models;

namespace BRAVANIA.Process.Events;

public sealed class ProcessStatusChangedEvent(string chamberKey, Guid executionId, ProcessStatus status) : BRAVANIAEventBase
{
    public string ChamberKey { get; } = chamberKey;

    public Guid ExecutionId { get; } = executionId;

    public ProcessStatus Status { get; } = status;
}

public sealed class ProcessCompletedEvent(string chamberKey, Guid executionId, ProcessExecutionResult result) : BRAVANIAEventBase
{
    public string ChamberKey { get; } = chamberKey;

    public Guid ExecutionId { get; } = executionId;

    public ProcessExecutionResult Result { get; } = result;
}
