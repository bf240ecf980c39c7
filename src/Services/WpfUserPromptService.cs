/*
 * Shows an informational message through the dialog service on the WPF UI thread. With no dialog
 * service it does nothing. On the UI thread, or with no application dispatcher, it calls the
 * service directly. Otherwise it marshals the call through the dispatcher and awaits the inner
 * task through Unwrap.
 */
using Prism.Dialogs;
using System.Threading.Tasks;
using System.Windows;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.UI.Foundation.Dialogs;

namespace Plugin.Automation.SecsGem.Services;

internal sealed class WpfUserPromptService:IUserPromptService
{
    private readonly IDialogService? _dialogService;
    public WpfUserPromptService(IDialogService? dialogService=null)=>_dialogService=dialogService;
    public async Task ShowInfoAsync(string message,string title)
    {
        if(_dialogService is null)return;
        var dispatcher=Application.Current?.Dispatcher;
        if(dispatcher is null||dispatcher.CheckAccess())await _dialogService.ShowMessageAsync(message,title);
        else await dispatcher.InvokeAsync(()=>_dialogService.ShowMessageAsync(message,title)).Task.Unwrap();
    }
}
