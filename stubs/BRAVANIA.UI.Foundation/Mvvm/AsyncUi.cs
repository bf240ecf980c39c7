// Stand-in for the platform's fire-and-forget helper (no Dispatcher use); not part of the plug-in.
namespace BRAVANIA.UI.Foundation.Mvvm;

public static class AsyncUi
{
    /// <summary>Starts the work without awaiting it; a fault is written to the console.</summary>
    public static void FireAndForget(Func<Task> work, string operationName)
        => _ = RunAsync(work, operationName);

    private static async Task RunAsync(Func<Task> work, string operationName)
    {
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [ERROR] {operationName} failed: {ex}");
        }
    }
}
