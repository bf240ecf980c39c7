/*
 * Immutable event carrying one alarm's identifier, its text, and whether it was set or cleared.
 */
using BRAVANIA.Core.Events;
using Plugin.Automation.SecsGem.Jobs;

namespace Plugin.Automation.SecsGem.Events;

public sealed class SecsGemAlarmStateChangedEvent(uint alarmId, bool isSet, string alarmText) : BRAVANIAEventBase
{
    public uint AlarmId { get; } = alarmId;
    public bool IsSet { get; } = isSet;
    public string AlarmText { get; } = alarmText;
}
