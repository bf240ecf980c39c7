// Stand-in for the platform's dialog extensions on Prism's dialog service; not part of the plug-in.
using Prism.Dialogs;

namespace BRAVANIA.UI.Foundation.Dialogs;

public static class DialogServiceExtensions
{
    public const string MessageDialogName = "MessageDialog";

    /// <summary>Shows the message dialog; the task completes when the dialog closes.</summary>
    public static Task ShowMessageAsync(this IDialogService dialogService, string message, string title)
    {
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var parameters = new DialogParameters { ["message"] = message, ["title"] = title };
        dialogService.ShowDialog(MessageDialogName, parameters, () => closed.TrySetResult());
        return closed.Task;
    }
}
