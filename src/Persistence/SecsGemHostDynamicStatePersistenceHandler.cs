/*
 * Wraps another SECS/GEM message handler and saves the host's dynamic state after certain messages
 * change it. The inner handler always runs first and its reply is returned unchanged. For S2F33,
 * S2F35, S2F37 and S5F3 requests whose reply carries a zero first byte, the handler builds a
 * snapshot and saves it through the store. The snapshot holds the live reports and the link and
 * enable flags of the configured events and alarms. File I/O and access errors during the save are
 * swallowed, so the reply still goes back.
 */
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemHostDynamicStatePersistenceHandler : ISecsGemMessageHandler
{
    private readonly ISecsGemMessageHandler _inner;
    private readonly SecsGemHostDynamicState _hostDynamicState;
    private readonly ISecsGemSettings _settingsService;
    private readonly SecsGemHostDynamicStateStore _store;
    public SecsGemHostDynamicStatePersistenceHandler(ISecsGemMessageHandler inner, SecsGemHostDynamicState hostDynamicState, ISecsGemSettings settingsService, SecsGemHostDynamicStateStore store) => (_inner,_hostDynamicState,_settingsService,_store)=(inner,hostDynamicState,settingsService,store);

    public async Task<HsmsFrame?> HandleAsync(HsmsFrame request,CancellationToken cancellationToken)
    {
        // The inner handler runs before anything is captured, so the snapshot already reflects the
        // change the request made.
        var reply=await _inner.HandleAsync(request,cancellationToken).ConfigureAwait(false);
        if(ShouldPersist(request.Header.Stream,request.Header.Function,reply))
        {
            // Saving is best-effort: a failed write leaves the state in memory only and never
            // blocks or alters the reply.
            try { _store.Save(CaptureSnapshot()); }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
        }
        return reply;
    }

    private static bool ShouldPersist(byte stream,byte function,HsmsFrame? reply)
    {
        // The assignment happens inside the condition below, which keeps the body in hand for the
        // final check.
        SecsItem body=default;
        // Because && binds tighter than ||, this reads as (S2 with F33, F35 or F37) or S5F3; any
        // other request never persists.
        var changesPersistedState=stream==2&&function is 33 or 35 or 37||stream==5&&function==3;
        // A null reply or a reply without a body counts as not accepted.
        if(!changesPersistedState||(body=reply?.Body!)is null)return false;
        // Only a scalar body whose first byte is 0 triggers a save: a list body, empty data or a
        // first byte of 1 all return false.
        return !body.IsList&&body.Data.Length>=1&&body.Data.Span[0]==0;
    }

    private SecsGemHostDynamicStateSnapshot CaptureSnapshot()
    {
        var snapshot=new SecsGemHostDynamicStateSnapshot();
        // Reports are copied field by field into plain records so the snapshot shares no objects
        // with the live state.
        foreach(var report in _hostDynamicState.GetReports()) snapshot.Reports.Add(new SecsGemHostReportRecord{RptId=report.RptId,Name=report.Name,VariableIdsText=report.VariableIdsText});
        // Only events present in the configured definitions are captured, so live entries for
        // unconfigured CEIDs are not persisted.
        foreach(var eventDefinition in _settingsService.LoadEventDefinitions())
        {
            // ToArray copies the link list, and an event with no link entry gets no key at all
            // rather than an empty array.
            if(_hostDynamicState.TryGetEventLink(eventDefinition.CeId,out var links)) snapshot.EventLinks[eventDefinition.CeId]=links.ToArray();
            if(_hostDynamicState.TryGetEventEnabled(eventDefinition.CeId,out var enabled)) snapshot.EventEnabled[eventDefinition.CeId]=enabled;
        }
        // Alarm flags follow the same rule: an ALID is written only if it is configured and the
        // live state has a flag for it.
        foreach(var alarmDefinition in _settingsService.LoadAlarmDefinitions())
            if(_hostDynamicState.TryGetAlarmEnabled(alarmDefinition.AlId,out var enabled)) snapshot.AlarmEnabled[alarmDefinition.AlId]=enabled;
        return snapshot;
    }
}
