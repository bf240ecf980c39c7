/*
 * Presents every session held by the session manager as one automation connector. It counts as
 * connected when any enabled session is connected, connects the enabled sessions one after
 * another, and disconnects each connected session.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.SecsGem.Gem.Abstractions;

namespace Plugin.Automation.SecsGem.Services;

internal sealed class SecsGemConnector : IAutomationConnector
{
    private readonly ISecsGemSessionManager _sessionManager;

    public SecsGemConnector(ISecsGemSessionManager sessionManager)
    {
        _sessionManager = sessionManager;
    }

    public string ConnectorId => "SecsGem";

    public string DisplayName => "SECS/GEM";

    public bool IsConnected => _sessionManager.GetSessions().Any(session => session.Options.Enabled && session.Session.IsConnected);

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        foreach (var session in _sessionManager.GetSessions().Where(item => item.Options.Enabled))
        {
            // Sessions are awaited in turn, so an exception from one stops the loop before later
            // sessions are tried.
            await session.Session.ConnectAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Filters on IsConnected rather than Enabled, so sessions disabled after connecting are
        // closed too.
        foreach (var session in _sessionManager.GetSessions().Where(item => item.Session.IsConnected))
        {
            await session.Session.DisconnectAsync(ct).ConfigureAwait(false);
        }
    }
}
