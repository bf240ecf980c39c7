// Stand-in for Prism's dialog service; not part of the plug-in.
namespace Prism.Dialogs;

public interface IDialogService
{
    /// <summary>Shows the named dialog; callback runs when it closes.</summary>
    void ShowDialog(string name, DialogParameters parameters, Action callback);
}

public sealed class DialogParameters : Dictionary<string, object?>
{
}
