/*
 * Defines process job states and triggers, and a fixed table of the transitions allowed between
 * them. TryTransition looks up the pair of current state and trigger. A pair that is not in the
 * table leaves the state unchanged and reports false. ProcessComplete has no outgoing transitions
 * and is the only state IsTerminal reports as terminal.
 */
namespace Plugin.Automation.SecsGem.Jobs;

public enum SecsGemProcessJobState
{
    Queued,
    SettingUp,
    WaitingForStart,
    Processing,
    Stopping,
    Aborting,
    ProcessComplete,
}

public enum SecsGemProcessJobTrigger
{
    Setup,
    SetupCompleted,
    Start,
    ProcessingCompleted,
    Stop,
    StopCompleted,
    Abort,
    AbortCompleted,
    Cancel,
}

/// <summary>SEMI E40 ProcessJob state machine.</summary>
public static class SecsGemProcessJobStateMachine
{
    private static readonly IReadOnlyDictionary<(SecsGemProcessJobState State, SecsGemProcessJobTrigger Trigger), SecsGemProcessJobState> Transitions =
        new Dictionary<(SecsGemProcessJobState, SecsGemProcessJobTrigger), SecsGemProcessJobState>
        {
            // Start from Queued is absent, so a queued job must receive Setup first. Start from
            // SettingUp skips WaitingForStart and goes straight to Processing.
            [(SecsGemProcessJobState.Queued, SecsGemProcessJobTrigger.Setup)] = SecsGemProcessJobState.SettingUp,
            [(SecsGemProcessJobState.Queued, SecsGemProcessJobTrigger.Cancel)] = SecsGemProcessJobState.ProcessComplete,
            [(SecsGemProcessJobState.SettingUp, SecsGemProcessJobTrigger.SetupCompleted)] = SecsGemProcessJobState.WaitingForStart,
            [(SecsGemProcessJobState.SettingUp, SecsGemProcessJobTrigger.Start)] = SecsGemProcessJobState.Processing,
            [(SecsGemProcessJobState.SettingUp, SecsGemProcessJobTrigger.Stop)] = SecsGemProcessJobState.Stopping,
            [(SecsGemProcessJobState.SettingUp, SecsGemProcessJobTrigger.Abort)] = SecsGemProcessJobState.Aborting,
            [(SecsGemProcessJobState.WaitingForStart, SecsGemProcessJobTrigger.Start)] = SecsGemProcessJobState.Processing,
            [(SecsGemProcessJobState.WaitingForStart, SecsGemProcessJobTrigger.Stop)] = SecsGemProcessJobState.Stopping,
            [(SecsGemProcessJobState.WaitingForStart, SecsGemProcessJobTrigger.Abort)] = SecsGemProcessJobState.Aborting,
            [(SecsGemProcessJobState.Processing, SecsGemProcessJobTrigger.ProcessingCompleted)] = SecsGemProcessJobState.ProcessComplete,
            [(SecsGemProcessJobState.Processing, SecsGemProcessJobTrigger.Stop)] = SecsGemProcessJobState.Stopping,
            [(SecsGemProcessJobState.Processing, SecsGemProcessJobTrigger.Abort)] = SecsGemProcessJobState.Aborting,
            [(SecsGemProcessJobState.Stopping, SecsGemProcessJobTrigger.StopCompleted)] = SecsGemProcessJobState.ProcessComplete,
            [(SecsGemProcessJobState.Stopping, SecsGemProcessJobTrigger.Abort)] = SecsGemProcessJobState.Aborting,
            [(SecsGemProcessJobState.Aborting, SecsGemProcessJobTrigger.AbortCompleted)] = SecsGemProcessJobState.ProcessComplete,
        };

    public static bool TryTransition(SecsGemProcessJobState current, SecsGemProcessJobTrigger trigger, out SecsGemProcessJobState next)
    {
        if (Transitions.TryGetValue((current, trigger), out next))
        {
            return true;
        }

        // On a miss, TryGetValue leaves next at the enum default, Queued. Resetting it to current
        // lets callers use next as the unchanged state without checking the result.
        next = current;
        return false;
    }

    public static bool IsTerminal(SecsGemProcessJobState state) => state is SecsGemProcessJobState.ProcessComplete;
}
