/*
 * Lists the states a control job can be in and the triggers that can act on it.
 */
namespace Plugin.Automation.SecsGem.Jobs;

public enum SecsGemControlJobState
{
    Queued,
    Selected,
    Executing,
    Completed,
}

public enum SecsGemControlJobTrigger
{
    Select,
    Start,
    AllProcessJobsCompleted,
    Stop,
    Abort,
    Cancel,
}
