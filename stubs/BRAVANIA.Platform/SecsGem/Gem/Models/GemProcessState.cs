// Stand-in for the SECS/GEM library's equipment process state; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Models;

public enum GemProcessState
{
    Idle,
    Setup,
    Executing,
    Paused,
    Complete,
    Aborted,
    Initializing
}
