// Stand-in for the SECS/GEM library's GEM control state machine; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Models;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>Holds the control mode in the session state, starting at the initial control mode.</summary>
public sealed class SecsGemControlStateMachine
{
    private readonly SecsGemSessionState _sessionState;

    public SecsGemControlStateMachine(SecsGemSessionState sessionState, GemControlMode initialControlMode)
    {
        _sessionState = sessionState;
        _sessionState.SetControlMode(initialControlMode);
    }

    public GemControlMode ControlMode => _sessionState.ControlMode;

    public void SetControlMode(GemControlMode mode) => _sessionState.SetControlMode(mode);
}
