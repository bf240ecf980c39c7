// Stand-in for the SECS/GEM library's session diagnostics; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Abstractions;

public enum SecsGemDiagnosticLevel
{
    Information,
    Warning,
    Error
}

public enum SecsGemDiagnosticDirection
{
    Connection,
    Send,
    Receive
}

/// <summary>One diagnostic line a session raises; ConnectionId names the connection (e.g. "EapHost").</summary>
public sealed record SecsGemDiagnosticEvent(
    DateTimeOffset Timestamp,
    SecsGemDiagnosticLevel Level,
    SecsGemDiagnosticDirection Direction,
    string Message,
    string? Detail = null,
    string? ConnectionId = null);
