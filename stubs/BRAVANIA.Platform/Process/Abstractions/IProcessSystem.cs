// Stand-in for the platform's process system interface; not part of the plug-in.
using BRAVANIA.Process.Models;

namespace BRAVANIA.Process.Abstractions;

public interface IProcessSystem
{
    IReadOnlyList<string> GetActiveChamberKeys();

    /// <summary>The chamber's current execution, or null when it has none.</summary>
    ProcessExecutionContext? GetExecution(string chamberKey);
}
