// Stand-in for the SECS/GEM library's root namespace (two plug-in files import it); not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem;

public static class SecsGemLibrary
{
    public const string Name = "BRAVANIA.SecsGem (stand-in)";
}
