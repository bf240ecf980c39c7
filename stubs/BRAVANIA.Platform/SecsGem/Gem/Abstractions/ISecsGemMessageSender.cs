// Stand-in for the SECS/GEM library's message sender contract; not part of the plug-in.
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

/// <summary>Each send returns the reply when the wait bit is set, else null.</summary>
public interface ISecsGemMessageSender
{
    Task<SecsMessage?> SendEventReportAsync(uint dataId, uint ceid, uint rptId = 0, string variablesText = "", bool waitBit = false, CancellationToken ct = default);
    Task<SecsMessage?> SendAlarmReportAsync(bool set, uint alid, string alarmText, bool waitBit = false, CancellationToken ct = default);
    Task<SecsMessage?> SendTerminalMessageAsync(byte terminalId, string text, bool waitBit = false, CancellationToken ct = default);
    Task<SecsMessage?> SendManualMessageAsync(byte stream, byte function, bool waitBit, string bodyText, CancellationToken ct = default);
    Task<SecsMessage?> SendManualMessageByConnectionAsync(string connectionId, byte stream, byte function, bool waitBit, string bodyText, CancellationToken ct = default);
}
