/*
 * Pairs each value-source identifier with a localized display name; FromValue maps a stored,
 * possibly null string onto one of the three shared options.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.UI.Foundation.Localization;

public sealed class SecsGemValueSourceOptionViewModel
{
    public SecsGemValueSourceOptionViewModel(string value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public string Value { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    public static SecsGemValueSourceOptionViewModel FromValue(string? value)
    {
        // The value is normalized first, then matched by exact string; First throws
        // InvalidOperationException if the normalized value matches none of the three entries.
        string normalized = SecsGemValueSources.Normalize(value);
        return All.First(option => option.Value == normalized);
    }

    /// <summary>
    /// Display names come from Loc.T with a fallback text and are evaluated once, when this list is
    /// first built.
    /// </summary>
    public static IReadOnlyList<SecsGemValueSourceOptionViewModel> All { get; } =
    [
        new(SecsGemValueSources.FixedConstant, Loc.T("SecsGem.Settings.SourceFixedConstant", "固定常量")),
        new(SecsGemValueSources.GlobalVariable, Loc.T("SecsGem.Settings.SourceGlobalVariable", "全局变量")),
        new(SecsGemValueSources.FlowVariable, Loc.T("SecsGem.Settings.SourceFlowVariable", "流程变量"))
    ];
}
