// Stand-in for the SECS/GEM library's connection id rules; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Definitions;

public static class SecsGemConnectionIds
{
    public const string Eap = "EapHost";

    public static string CreateRfid(int index) => $"RfidHost{index}";
}
