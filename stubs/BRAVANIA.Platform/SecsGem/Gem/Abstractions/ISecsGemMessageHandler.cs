// Stand-in for the SECS/GEM library's message handler contract; not part of the plug-in.
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

/// <summary>Answers a primary data message; null means no reply.</summary>
public interface ISecsGemMessageHandler
{
    Task<HsmsFrame?> HandleAsync(HsmsFrame request, CancellationToken cancellationToken);
}
