// Stand-in for the SECS/GEM library's value source names; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Definitions;

public static class SecsGemValueSources
{
    public const string FixedConstant = "FixedConstant";
    public const string GlobalVariable = "GlobalVariable";
    public const string FlowVariable = "FlowVariable";

    /// <summary>The canonical name (any case); anything else is FixedConstant.</summary>
    public static string Normalize(string? value)
        => string.Equals(value, GlobalVariable, StringComparison.OrdinalIgnoreCase) ? GlobalVariable
            : string.Equals(value, FlowVariable, StringComparison.OrdinalIgnoreCase) ? FlowVariable
            : FixedConstant;
}
