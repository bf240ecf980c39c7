// Stand-in for the SECS/GEM library's host dynamic state (S2F33/35/37, S5F3); not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Gem.Definitions;

namespace BRAVANIA.SecsGem.Gem.Models;

/// <summary>
/// What the host configured at run time: defined reports, event-report links and the enabled
/// flags of events and alarms.
/// </summary>
public sealed class SecsGemHostDynamicState
{
    private readonly object _sync = new();
    private readonly Dictionary<uint, SecsGemReportDef> _reports = [];
    private readonly Dictionary<uint, uint[]> _eventLinks = [];
    private readonly Dictionary<uint, bool> _eventEnabled = [];
    private readonly Dictionary<uint, bool> _alarmEnabled = [];

    public IReadOnlyList<SecsGemReportDef> GetReports()
    {
        lock (_sync) return _reports.Values.OrderBy(report => report.RptId).ToArray();
    }

    /// <summary>S2F33: defines (or redefines) a report with its variable ids.</summary>
    public void DefineReport(uint rptId, IEnumerable<uint> variableIds)
    {
        lock (_sync) _reports[rptId] = new SecsGemReportDef { RptId = rptId, Name = $"Report {rptId}", VariableIdsText = string.Join(",", variableIds) };
    }

    /// <summary>S2F33 with an empty variable list: deletes the report and its links.</summary>
    public bool DeleteReport(uint rptId)
    {
        lock (_sync)
        {
            foreach (var ceid in _eventLinks.Keys.ToArray())
            {
                var links = _eventLinks[ceid].Where(id => id != rptId).ToArray();
                if (links.Length == 0) _eventLinks.Remove(ceid);
                else _eventLinks[ceid] = links;
            }
            return _reports.Remove(rptId);
        }
    }

    /// <summary>S2F33 with an empty report list: deletes every report and link.</summary>
    public void ClearReports()
    {
        lock (_sync)
        {
            _reports.Clear();
            _eventLinks.Clear();
        }
    }

    public void ReplaceReports(IEnumerable<SecsGemReportDef> reports)
    {
        lock (_sync)
        {
            _reports.Clear();
            foreach (var report in reports)
                _reports[report.RptId] = report;
        }
    }

    /// <summary>S2F35: links reports to a CEID; an empty list removes the link.</summary>
    public void LinkEvent(uint ceid, IEnumerable<uint> rptIds)
    {
        var ids = rptIds.ToArray();
        lock (_sync)
        {
            if (ids.Length == 0) _eventLinks.Remove(ceid);
            else _eventLinks[ceid] = ids;
        }
    }

    public bool TryGetEventLink(uint ceid, [MaybeNullWhen(false)] out IReadOnlyList<uint> rptIds)
    {
        lock (_sync)
        {
            var found = _eventLinks.TryGetValue(ceid, out var links);
            rptIds = links;
            return found;
        }
    }

    public void SetEventLinks(IReadOnlyDictionary<uint, uint[]> links)
    {
        lock (_sync)
        {
            _eventLinks.Clear();
            foreach (var (ceid, ids) in links)
                _eventLinks[ceid] = ids.ToArray();
        }
    }

    /// <summary>S2F37: sets the enabled flag of the given CEIDs.</summary>
    public void SetEventEnabled(IEnumerable<uint> ceids, bool enabled)
    {
        lock (_sync)
            foreach (var ceid in ceids)
                _eventEnabled[ceid] = enabled;
    }

    public bool TryGetEventEnabled(uint ceid, out bool enabled)
    {
        lock (_sync) return _eventEnabled.TryGetValue(ceid, out enabled);
    }

    /// <summary>S5F3: sets the enabled flag of the given ALIDs.</summary>
    public void SetAlarmEnabled(IEnumerable<uint> alids, bool enabled)
    {
        lock (_sync)
            foreach (var alid in alids)
                _alarmEnabled[alid] = enabled;
    }

    public bool TryGetAlarmEnabled(uint alid, out bool enabled)
    {
        lock (_sync) return _alarmEnabled.TryGetValue(alid, out enabled);
    }
}
