// Stand-in for the SECS/GEM library's session manager contract; not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Gem.Definitions;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsGemSessionManager
{
    IReadOnlyList<ISecsGemSessionContext> GetSessions();
    bool TryGetSession(string connectionId, [MaybeNullWhen(false)] out ISecsGemSessionContext context);
}

public interface ISecsGemSessionContext
{
    string ConnectionId { get; }
    SecsGemConnectionOptions Options { get; }
    ISecsGemSession Session { get; }
}
