// Stand-in for the SECS/GEM library's session state holder; not part of the plug-in.
using BRAVANIA.SecsGem.Hsms;

namespace BRAVANIA.SecsGem.Gem.Models;

/// <summary>The HSMS state and GEM control mode of one session.</summary>
public sealed class SecsGemSessionState
{
    private int _hsmsState = (int)HsmsConnectionState.NotConnected;
    private int _controlMode = (int)GemControlMode.Offline;

    public GemControlMode ControlMode => (GemControlMode)Volatile.Read(ref _controlMode);

    public void SetHsmsState(HsmsConnectionState state)
    {
        Volatile.Write(ref _hsmsState, (int)state);
    }

    public void SetControlMode(GemControlMode mode)
    {
        Volatile.Write(ref _controlMode, (int)mode);
    }
}
