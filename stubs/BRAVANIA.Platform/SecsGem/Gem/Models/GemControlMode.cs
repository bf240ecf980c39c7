// Stand-in for the SECS/GEM library's GEM control mode; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Models;

public enum GemControlMode
{
    Offline,
    OnlineLocal,
    OnlineRemote
}
