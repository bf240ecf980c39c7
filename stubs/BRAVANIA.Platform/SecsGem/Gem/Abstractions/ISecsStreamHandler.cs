// Stand-in for the SECS/GEM library's stream handler contract; not part of the plug-in.
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsStreamHandler
{
    bool CanHandle(byte stream, byte function);
    Task<HsmsFrame> HandleAsync(HsmsFrame request, CancellationToken cancellationToken);
}
