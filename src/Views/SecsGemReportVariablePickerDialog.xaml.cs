using System.Windows;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// 报告变量选择对话框：勾选 SVID/DVID，确定后由 <see cref="SelectedRows"/> 返回。
/// </summary>
public partial class SecsGemReportVariablePickerDialog : Window
{
    private readonly IReadOnlyList<SecsGemReportVariablePickerRow> _rows;

    public SecsGemReportVariablePickerDialog(IEnumerable<SecsGemReportVariablePickerRow> rows, IEnumerable<uint> selectedIds)
    {
        InitializeComponent();
        _rows = rows.ToList();
        var selected = selectedIds.ToHashSet();
        foreach (var row in _rows)
        {
            row.IsSelected = selected.Contains(row.Vid);
        }

        RowsGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// The checked rows in list order; filled when OK is pressed.
    /// </summary>
    public IReadOnlyList<SecsGemReportVariablePickerRow> SelectedRows { get; private set; } = [];

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedRows = _rows.Where(row => row.IsSelected).ToList();
        DialogResult = true;
    }
}
