// Stand-in for the platform's logger: writes to the console; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null)
        => Write("ERROR", exception is null ? message : $"{message}{Environment.NewLine}{exception}");

    private static void Write(string level, string message)
        => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
}
