// Stand-in for the SECS/GEM library's GEM communication state machine; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>Communication enabled or disabled; S1F13 is answered COMMACK 0 only while enabled.</summary>
public sealed class SecsGemCommunicationStateMachine
{
    private volatile bool _enabled;

    public bool IsEnabled => _enabled;

    public void Enable() => _enabled = true;

    public void Disable() => _enabled = false;
}
