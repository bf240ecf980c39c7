/*
 * Holds the persisted host dynamic state as plain serializable collections and pushes it back into
 * a live state object. ApplyTo rebuilds report definitions from the records, hands over a copied
 * link dictionary, and sets event and alarm flags in batches grouped by value.
 */
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;

namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemHostDynamicStateSnapshot
{
    public List<SecsGemHostReportRecord> Reports { get; set; }=[];
    public Dictionary<uint,uint[]> EventLinks { get; set; }=[];
    public Dictionary<uint,bool> EventEnabled { get; set; }=[];
    public Dictionary<uint,bool> AlarmEnabled { get; set; }=[];

    public void ApplyTo(SecsGemHostDynamicState state)
    {
        // A null target throws before any part of the state is touched.
        ArgumentNullException.ThrowIfNull(state);
        state.ReplaceReports(Reports.Select(record=>new SecsGemReportDef{RptId=record.RptId,Name=record.Name,VariableIdsText=record.VariableIdsText}));
        // ToDictionary copies the dictionary, but the uint[] link arrays inside it are the same
        // instances the snapshot holds.
        state.SetEventLinks(EventLinks.ToDictionary(pair=>pair.Key,pair=>pair.Value));
        // Grouping by flag value turns many single updates into at most two calls. For example,
        // {1:true, 2:false, 3:true} becomes SetEventEnabled([1,3], true) followed by
        // SetEventEnabled([2], false).
        foreach(var group in EventEnabled.GroupBy(pair=>pair.Value)) state.SetEventEnabled(group.Select(pair=>pair.Key),group.Key);
        foreach(var group in AlarmEnabled.GroupBy(pair=>pair.Value)) state.SetAlarmEnabled(group.Select(pair=>pair.Key),group.Key);
    }
}

public sealed class SecsGemHostReportRecord
{
    public uint RptId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string VariableIdsText { get; set; } = string.Empty;
}
