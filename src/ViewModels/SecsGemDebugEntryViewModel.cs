namespace Plugin.Automation.SecsGem.ViewModels;

using BRAVANIA.SecsGem.Gem.Abstractions;

/// <summary>
/// Read-only log line for one session diagnostic. The same instance may sit in several log lists.
/// </summary>
public sealed class SecsGemDebugEntryViewModel
{
    public SecsGemDebugEntryViewModel(SecsGemDiagnosticEvent diagnosticEvent)
    {
        Timestamp = diagnosticEvent.Timestamp;
        Level = diagnosticEvent.Level;
        Direction = diagnosticEvent.Direction;
        ConnectionId = diagnosticEvent.ConnectionId;
        Message = diagnosticEvent.Message;
        Detail = diagnosticEvent.Detail ?? string.Empty;
    }

    public DateTimeOffset Timestamp { get; }

    public SecsGemDiagnosticLevel Level { get; }

    public SecsGemDiagnosticDirection Direction { get; }

    /// <summary>
    /// The connection that raised the diagnostic, e.g. "EapHost" or "RfidHost1"; the log filter
    /// matches on it.
    /// </summary>
    public string? ConnectionId { get; }

    public string Message { get; }

    public string Detail { get; }
}
