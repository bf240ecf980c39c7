// Stand-in for the SECS/GEM library's session manager; not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>Holds the session contexts the start registers, in registration order.</summary>
public sealed class SecsGemSessionManager : ISecsGemSessionManager
{
    private readonly object _sync = new();
    private readonly List<ISecsGemSessionContext> _contexts = [];

    public ISecsGemSessionContext Register(string connectionId, SecsGemConnectionOptions options, ISecsGemSession session)
    {
        var context = new SecsGemSessionContext(connectionId, options, session);
        lock (_sync)
        {
            if (_contexts.Any(item => string.Equals(item.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"SECS/GEM connection {connectionId} is already registered.");
            _contexts.Add(context);
        }
        return context;
    }

    public IReadOnlyList<ISecsGemSessionContext> GetSessions() { lock (_sync) return _contexts.ToArray(); }

    public bool TryGetSession(string connectionId, [MaybeNullWhen(false)] out ISecsGemSessionContext context)
    {
        lock (_sync)
            context = _contexts.Find(item => string.Equals(item.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
        return context is not null;
    }

    private sealed record SecsGemSessionContext(string ConnectionId, SecsGemConnectionOptions Options, ISecsGemSession Session) : ISecsGemSessionContext;
}
