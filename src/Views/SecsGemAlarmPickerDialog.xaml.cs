using System.Windows;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// 设备报警选择对话框：单选一条报警规则，确定后由 <see cref="Selected"/> 返回。
/// </summary>
public partial class SecsGemAlarmPickerDialog : Window
{
    public SecsGemAlarmPickerDialog(IEnumerable<SecsGemAlarmPickerRow> rows, string? sourceAlarmId)
    {
        InitializeComponent();
        var items = rows.ToList();
        RowsGrid.ItemsSource = items;
        // Alarm IDs are matched ignoring case, as the settings validation does.
        RowsGrid.SelectedItem = items.FirstOrDefault(row =>
            string.Equals(row.AlarmId, sourceAlarmId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The chosen row, or null when OK is pressed with nothing selected.
    /// </summary>
    public SecsGemAlarmPickerRow? Selected { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Selected = RowsGrid.SelectedItem as SecsGemAlarmPickerRow;
        DialogResult = true;
    }
}
