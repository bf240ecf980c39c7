// Stand-in for the SECS/GEM library's RFID protocol kind; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Definitions;

public enum RfidProtocolKind
{
    /// <summary>The standard S14 carrier protocol.</summary>
    Vco,
    DaodaS18
}
