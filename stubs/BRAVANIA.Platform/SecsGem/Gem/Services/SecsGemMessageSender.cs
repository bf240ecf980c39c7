// Stand-in for the SECS/GEM library's message sender; not part of the plug-in.
using System.Globalization;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>
/// Builds S6F11, S5F1, S10F3 and manual messages and sends them on the primary (EAP) session or a
/// named one. While the primary session is not Selected, spoolable messages go to the spool.
/// </summary>
public sealed class SecsGemMessageSender : ISecsGemMessageSender
{
    private readonly ISecsGemSessionManager _sessions;
    private readonly ISecsGemSettings _settings;
    private readonly SecsGemHostDynamicState _hostState;
    private readonly ISecsGemVariableRegistry _variables;
    private readonly ISecsGemSpoolService _spool;

    public SecsGemMessageSender(ISecsGemSessionManager sessions, ISecsGemSettings settings, SecsGemHostDynamicState hostState, ISecsGemVariableRegistry variables, ISecsGemSpoolService spool)
        => (_sessions, _settings, _hostState, _variables, _spool) = (sessions, settings, hostState, variables, spool);

    public Task<SecsMessage?> SendEventReportAsync(uint dataId, uint ceid, uint rptId = 0, string variablesText = "", bool waitBit = false, CancellationToken ct = default)
    {
        // A CEID the host disabled with S2F37 is not reported; one it never named is.
        if (_hostState.TryGetEventEnabled(ceid, out var enabled) && !enabled)
            return Task.FromResult<SecsMessage?>(null);
        // S6F11 L{DATAID, CEID, L{L{RPTID, L{V...}}}}
        var reports = rptId != 0
            ? SecsItem.List(SecsItem.List(SecsItem.U4(rptId), SecsItem.List(SecsItemText.ParseItems(variablesText))))
            : SecsItem.List(LinkedReports(ceid));
        return SendPrimaryAsync(6, 11, waitBit, SecsItem.List(SecsItem.U4(dataId), SecsItem.U4(ceid), reports), ct);
    }

    public Task<SecsMessage?> SendAlarmReportAsync(bool set, uint alid, string alarmText, bool waitBit = false, CancellationToken ct = default)
        // An ALID the host disabled with S5F3 is not reported; one it never named is.
        => _hostState.TryGetAlarmEnabled(alid, out var enabled) && !enabled
            ? Task.FromResult<SecsMessage?>(null)
            : SendPrimaryAsync(5, 1, waitBit, SecsItem.List(SecsItem.Binary(set ? (byte)0x80 : (byte)0), SecsItem.U4(alid), SecsItem.Ascii(alarmText)), ct);

    public Task<SecsMessage?> SendTerminalMessageAsync(byte terminalId, string text, bool waitBit = false, CancellationToken ct = default)
        => SendPrimaryAsync(10, 3, waitBit, SecsItem.List(SecsItem.Binary(terminalId), SecsItem.Ascii(text)), ct);

    public Task<SecsMessage?> SendManualMessageAsync(byte stream, byte function, bool waitBit, string bodyText, CancellationToken ct = default)
        => SendPrimaryAsync(stream, function, waitBit, SecsItemText.Parse(bodyText), ct);

    public Task<SecsMessage?> SendManualMessageByConnectionAsync(string connectionId, byte stream, byte function, bool waitBit, string bodyText, CancellationToken ct = default)
    {
        if (!_sessions.TryGetSession(connectionId, out var context))
            throw new InvalidOperationException($"SECS/GEM connection {connectionId} is not registered.");
        return SendAsync(context, context == Primary(), stream, function, waitBit, SecsItemText.Parse(bodyText), ct);
    }

    private IEnumerable<SecsItem> LinkedReports(uint ceid)
    {
        if (!_hostState.TryGetEventLink(ceid, out var rptIds))
            yield break;
        var reports = _hostState.GetReports();
        foreach (var id in rptIds)
        {
            var report = reports.FirstOrDefault(item => item.RptId == id);
            IEnumerable<SecsItem> values = report is null ? [] : ParseIds(report.VariableIdsText).Select(vid =>
                // An unknown variable is sent as an empty list so the positions stay in order.
                _variables.TryGetStatusVariable(vid, out var variable) ? _variables.GetValue(variable) : SecsItem.List());
            yield return SecsItem.List(SecsItem.U4(id), SecsItem.List(values));
        }
    }

    private static IEnumerable<uint> ParseIds(string text)
        => (text ?? string.Empty).Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(token => uint.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : (uint?)null)
            .Where(id => id.HasValue).Select(id => id!.Value);

    private ISecsGemSessionContext Primary()
    {
        var sessions = _sessions.GetSessions();
        return sessions.FirstOrDefault(item => item.Options.Purpose == SecsGemConnectionPurpose.Eap)
               ?? sessions.FirstOrDefault()
               ?? throw new InvalidOperationException("No SECS/GEM session is registered.");
    }

    private Task<SecsMessage?> SendPrimaryAsync(byte stream, byte function, bool waitBit, SecsItem? body, CancellationToken ct)
        => SendAsync(Primary(), true, stream, function, waitBit, body, ct);

    private async Task<SecsMessage?> SendAsync(ISecsGemSessionContext context, bool isPrimary, byte stream, byte function, bool waitBit, SecsItem? body, CancellationToken ct)
    {
        // System bytes 0: the session numbers each message it sends.
        var message = SecsMessage.Create(context.Options.DeviceId, stream, function, waitBit, 0, body);
        if (context.Session.State != HsmsConnectionState.Selected)
        {
            // Only the primary (host) link spools; the reply of a spooled message is never awaited.
            var options = _settings.LoadOptions();
            if (isPrimary && options.SpoolingEnabled && _spool.IsSpoolable(message)
                && _spool.TryEnqueue(message, $"{context.ConnectionId} not Selected ({context.Session.State})", options.MaxSpoolMessages))
                return null;
            throw new InvalidOperationException($"HSMS connection {context.ConnectionId} is not Selected.");
        }

        var reply = await context.Session.SendAsync(message, ct).ConfigureAwait(false);
        return waitBit ? reply : null;
    }
}
