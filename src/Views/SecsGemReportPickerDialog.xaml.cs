using System.Windows;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// 报告选择对话框：勾选 RPTID，确定后由 <see cref="SelectedRows"/> 返回。
/// </summary>
public partial class SecsGemReportPickerDialog : Window
{
    private readonly IReadOnlyList<SecsGemReportPickerRow> _rows;

    public SecsGemReportPickerDialog(IEnumerable<SecsGemReportPickerRow> rows, IEnumerable<uint> selectedIds)
    {
        InitializeComponent();
        _rows = rows.ToList();
        var selected = selectedIds.ToHashSet();
        foreach (var row in _rows)
        {
            row.IsSelected = selected.Contains(row.RptId);
        }

        RowsGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// The checked rows in list order; filled when OK is pressed.
    /// </summary>
    public IReadOnlyList<SecsGemReportPickerRow> SelectedRows { get; private set; } = [];

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedRows = _rows.Where(row => row.IsSelected).ToList();
        DialogResult = true;
    }
}
