// Stand-in for the SECS/GEM library's GEM message handler; not part of the plug-in.
using System.Globalization;
using System.Text;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>
/// Answers the host's primary messages: a matching stream handler first, then the GEM messages
/// below (SEMI E5 bodies); anything else, or a body that cannot be read, gets SxF0.
/// </summary>
public sealed class SecsGemMessageHandler : ISecsGemMessageHandler
{
    private readonly IReadOnlyList<ISecsStreamHandler> _streamHandlers;
    private readonly SecsGemCommunicationStateMachine _communication;
    private readonly ISecsGemSettings _settings;
    private readonly SecsGemHostDynamicState _hostState;
    private readonly ISecsGemVariableRegistry _variables;
    private readonly IProcessProgramStore _programs;
    private readonly IUserPromptService _prompts;

    public SecsGemMessageHandler(
        IEnumerable<ISecsStreamHandler> streamHandlers,
        SecsGemCommunicationStateMachine communication,
        ISecsGemSettings settings,
        SecsGemHostDynamicState hostState,
        ISecsGemVariableRegistry variables,
        IProcessProgramStore programs,
        IUserPromptService prompts)
    {
        _streamHandlers = streamHandlers.ToArray();
        _communication = communication;
        _settings = settings;
        _hostState = hostState;
        _variables = variables;
        _programs = programs;
        _prompts = prompts;
    }

    public async Task<HsmsFrame?> HandleAsync(HsmsFrame request, CancellationToken cancellationToken)
    {
        var header = request.Header;
        var streamHandler = _streamHandlers.FirstOrDefault(handler => handler.CanHandle(header.Stream, header.Function));
        if (streamHandler is not null)
            return await streamHandler.HandleAsync(request, cancellationToken).ConfigureAwait(false);

        SecsItem? body;
        var function = (byte)(header.Function + 1);
        try
        {
            body = await ReplyBodyAsync(header.Stream, header.Function, request.Body, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or InvalidCastException or OverflowException or ArgumentException or NullReferenceException)
        {
            body = null; // unreadable body
        }

        if (body is null)
            function = 0;
        return new HsmsFrame(SecsHeader.Data(header.DeviceId, header.Stream, function, false, header.SystemBytes), body);
    }

    /// <summary>The reply body, or null for SxF0.</summary>
    private async Task<SecsItem?> ReplyBodyAsync(byte stream, byte function, SecsItem? body, CancellationToken ct)
    {
        switch (stream, function)
        {
            case (1, 13):
                // S1F14 L{COMMACK, L{MDLN, SOFTREV}}
                var options = _settings.LoadOptions();
                return SecsItem.List(Ack(_communication.IsEnabled ? 0 : 1), SecsItem.List(SecsItem.Ascii(options.Mdln), SecsItem.Ascii(options.SoftRev)));
            case (2, 15):
                // S2F15 L{L{ECID, ECV}...} -> EAC (1 = at least one constant does not exist)
                var allUpdated = true;
                foreach (var constant in Items(body))
                    allUpdated &= _settings.TryUpdateEquipmentConstantCurrentValue(Id(constant.Items[0]), Text(constant.Items[1]));
                return Ack(allUpdated ? 0 : 1);
            case (2, 23):
                // S2F23 L{TRID, DSPER, TOTSMP, REPGSZ, L{SVID...}} -> TIAACK (4 = unknown SVID)
                return Ack(Items(body!.Items[4]).All(svid => _variables.TryGetStatusVariable(Id(svid), out _)) ? 0 : 4);
            case (2, 33):
                return Ack(DefineReports(body!.Items[1]));
            case (2, 35):
                return Ack(LinkEvents(body!.Items[1]));
            case (2, 37):
                return Ack(EnableEvents(body!));
            case (5, 3):
                // S5F3 L{ALED, ALID}: bit 8 of ALED enables; an empty ALID means every alarm.
                var alarms = _settings.LoadAlarmDefinitions().Select(alarm => alarm.AlId).ToArray();
                var alids = body!.Items[1].Data.IsEmpty ? alarms : [Id(body.Items[1])];
                if (!alids.All(alarms.Contains))
                    return Ack(1);
                _hostState.SetAlarmEnabled(alids, (body.Items[0].Data.Span[0] & 0x80) != 0);
                return Ack(0);
            case (7, 3):
                // S7F3 L{PPID, PPBODY} -> ACKC7
                await _programs.SaveAsync(Text(body!.Items[0]), Text(body.Items[1]), ct).ConfigureAwait(false);
                return Ack(0);
            case (7, 5):
                // S7F5 PPID -> S7F6 L{PPID, PPBODY}, an empty list when it is not found
                var program = await _programs.FindAsync(Text(body!), ct).ConfigureAwait(false);
                return program is null ? SecsItem.List() : SecsItem.List(SecsItem.Ascii(program.Ppid), SecsItem.Ascii(program.Body));
            case (7, 17):
                // S7F17 L{PPID...}, empty = all -> ACKC7 (4 = PPID not found)
                var ppids = body!.Items.Count == 0
                    ? (await _programs.ListAsync(ct).ConfigureAwait(false)).Select(record => record.Ppid).ToArray()
                    : body.Items.Select(Text).ToArray();
                var allDeleted = true;
                foreach (var ppid in ppids)
                    allDeleted &= await _programs.DeleteAsync(ppid, ct).ConfigureAwait(false);
                return Ack(allDeleted ? 0 : 4);
            case (7, 19):
                // S7F20 L{PPID...}
                return SecsItem.List((await _programs.ListAsync(ct).ConfigureAwait(false)).Select(record => SecsItem.Ascii(record.Ppid)));
            case (10, 3):
                // S10F3 L{TID, TEXT} -> ACKC10 0 (accepted for display); the reply does not wait for the dialog.
                _ = _prompts.ShowInfoAsync(Text(body!.Items[1]), $"Host terminal {Id(body.Items[0])}");
                return Ack(0);
            default:
                return null;
        }
    }

    /// <summary>S2F33 L{DATAID, L{L{RPTID, L{VID...}}...}} -> DRACK.</summary>
    private byte DefineReports(SecsItem reports)
    {
        if (reports.Items.Count == 0)
        {
            _hostState.ClearReports();
            return 0;
        }

        var defined = _hostState.GetReports().Select(report => report.RptId).ToHashSet();
        var dataVariables = _settings.LoadDataVariableDefinitions().Select(variable => variable.DvId).ToHashSet();
        var requests = reports.Items.Select(report => (RptId: Id(report.Items[0]), Vids: report.Items[1].Items.Select(Id).ToArray())).ToArray();
        if (requests.Any(report => report.Vids.Length > 0 && defined.Contains(report.RptId)))
            return 3; // RPTID already defined
        if (requests.SelectMany(report => report.Vids).Any(vid => !_variables.TryGetStatusVariable(vid, out _) && !dataVariables.Contains(vid)))
            return 4; // VID does not exist
        foreach (var (rptId, vids) in requests)
        {
            if (vids.Length == 0) _hostState.DeleteReport(rptId);
            else _hostState.DefineReport(rptId, vids);
        }
        return 0;
    }

    /// <summary>S2F35 L{DATAID, L{L{CEID, L{RPTID...}}...}} -> LRACK.</summary>
    private byte LinkEvents(SecsItem links)
    {
        var events = _settings.LoadEventDefinitions().Select(definition => definition.CeId).ToHashSet();
        var reports = _hostState.GetReports().Select(report => report.RptId).ToHashSet();
        var requests = links.Items.Select(link => (CeId: Id(link.Items[0]), RptIds: link.Items[1].Items.Select(Id).ToArray())).ToArray();
        if (requests.Any(link => link.RptIds.Length > 0 && _hostState.TryGetEventLink(link.CeId, out var current) && current.Count > 0))
            return 3; // CEID already linked
        if (requests.Any(link => !events.Contains(link.CeId)))
            return 4; // CEID does not exist
        if (requests.Any(link => link.RptIds.Any(id => !reports.Contains(id))))
            return 5; // RPTID does not exist
        foreach (var (ceid, rptIds) in requests)
            _hostState.LinkEvent(ceid, rptIds);
        return 0;
    }

    /// <summary>S2F37 L{CEED, L{CEID...}}, empty = all -> ERACK (1 = a CEID does not exist).</summary>
    private byte EnableEvents(SecsItem body)
    {
        var events = _settings.LoadEventDefinitions().Select(definition => definition.CeId).ToArray();
        var ceids = body.Items[1].Items.Count == 0 ? events : body.Items[1].Items.Select(Id).ToArray();
        if (!ceids.All(events.Contains))
            return 1;
        _hostState.SetEventEnabled(ceids, body.Items[0].Data.Span[0] != 0);
        return 0;
    }

    private static SecsItem Ack(int code) => SecsItem.Binary((byte)code);

    private static IReadOnlyList<SecsItem> Items(SecsItem? item) => item?.Items ?? [];

    private static uint Id(SecsItem item) => Convert.ToUInt32(item.GetValues()[0], CultureInfo.InvariantCulture);

    /// <summary>An item's value as text: ASCII as is, binary as Latin-1 characters, numbers in invariant form.</summary>
    private static string Text(SecsItem item) => item.DataType switch
    {
        SecsDataType.Ascii => item.GetString(),
        SecsDataType.Binary => Encoding.Latin1.GetString(item.Data.Span),
        _ => string.Join(' ', item.GetValues().Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)))
    };
}
