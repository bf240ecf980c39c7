// Stand-in for the platform's logging service interface; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public interface ILogService
{
    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);
}
