// Stand-in for the SECS/GEM library's connection purpose; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Definitions;

public enum SecsGemConnectionPurpose
{
    Eap,
    Rfid
}
