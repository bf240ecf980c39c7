/*
 * Row models for two picker dialogs, one listing reports and one listing report variables. In both
 * row types only IsSelected raises change notification through SetProperty, so a bound check box
 * and the view model stay in step. The other properties are plain auto-properties that raise no
 * notification, so they fit values filled in once when the row is built.
 */
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// 报告选择对话框中的"报告"一行，可通过 <see cref="IsSelected"/> 勾选。
/// </summary>
public sealed class SecsGemReportPickerRow : ObservableObject
{
    private bool isSelected;

    public bool     IsSelected     { get => this.isSelected;     set => SetProperty(ref this.isSelected, value); }
    public uint     RptId          { get; set; }
    public string   Name           { get; set; } = string.Empty;
    public string   VariableIdsText { get; set; } = string.Empty;
}

/// <summary>
/// 报告变量选择对话框中的一行；<see cref="Kind"/> 标识变量类别。
/// </summary>
public sealed class SecsGemReportVariablePickerRow : ObservableObject
{
    private bool isSelected;

    public bool     IsSelected { get => this.isSelected; set => SetProperty(ref this.isSelected, value); }
    public uint     Vid        { get; set; }
    public string   Kind       { get; set; } = string.Empty;
    public string   Name       { get; set; } = string.Empty;
    public string   Type       { get; set; } = string.Empty;
    public string   Units      { get; set; } = string.Empty;
}
