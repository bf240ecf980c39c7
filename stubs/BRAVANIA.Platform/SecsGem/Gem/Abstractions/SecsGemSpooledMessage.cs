// Stand-in for the SECS/GEM library's spooled message; not part of the plug-in.
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public sealed record SecsGemSpooledMessage(SecsMessage Message);
