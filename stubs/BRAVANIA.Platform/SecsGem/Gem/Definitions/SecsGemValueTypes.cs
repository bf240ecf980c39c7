// Stand-in for the SECS/GEM library's value type names; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Definitions;

public static class SecsGemValueTypes
{
    public const string U4 = "U4";
}
