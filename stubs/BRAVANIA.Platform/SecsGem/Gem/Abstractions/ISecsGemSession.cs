// Stand-in for the SECS/GEM library's session contract; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

/// <summary>One HSMS connection as the GEM layer and the screens see it.</summary>
public interface ISecsGemSession
{
    HsmsConnectionState State { get; }
    bool IsConnected { get; }
    GemControlMode ControlMode { get; }
    string? LocalEndpoint { get; }
    string? LocalAddressHint { get; }
    string? RemoteEndpoint { get; }

    /// <summary>Raised for every frame and connection change.</summary>
    event Action<SecsGemDiagnosticEvent>? DiagnosticReceived;

    /// <summary>Active: connects and selects; passive: starts listening.</summary>
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    /// <summary>Sends Linktest.req and waits for Linktest.rsp.</summary>
    Task SendLinktestAsync(CancellationToken ct = default);
    void SetControlMode(GemControlMode mode);
    /// <summary>Sends a data message (the session numbers it); returns the reply when the wait bit is set, else null.</summary>
    Task<SecsMessage?> SendAsync(SecsMessage message, CancellationToken ct = default);
}
