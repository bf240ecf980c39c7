using BRAVANIA.Core.Models;

namespace Plugin.Automation.SecsGem.Views;

/// <summary>
/// 设备报警选择对话框中的一行，取自平台的报警规则配置。
/// </summary>
public sealed class SecsGemAlarmPickerRow
{
    public string AlarmId { get; init; } = string.Empty;

    /// <summary>
    /// May be blank or non-ASCII; the settings page falls back to AlarmId when it copies the text.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    public string DefaultText { get; init; } = string.Empty;

    public static SecsGemAlarmPickerRow FromEntry(AlarmCfg entry)
    {
        return new SecsGemAlarmPickerRow
        {
            AlarmId = entry.AlarmId,
            DisplayName = entry.DisplayName,
            DefaultText = entry.DefaultText
        };
    }
}
