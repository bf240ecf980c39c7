using BRAVANIA.UI.Foundation;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// Workbench view: a settings tab and a debug tab over SecsGemWorkbenchViewModel.
/// </summary>
public partial class SecsGemWorkbenchView : ThemedUserControl
{
    public SecsGemWorkbenchView()
    {
        InitializeComponent();
    }
}
