using System.Windows.Controls;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// Workbench view: a settings tab and a debug tab over SecsGemWorkbenchViewModel.
/// </summary>
public partial class SecsGemWorkbenchView : UserControl
{
    public SecsGemWorkbenchView()
    {
        InitializeComponent();
    }
}
