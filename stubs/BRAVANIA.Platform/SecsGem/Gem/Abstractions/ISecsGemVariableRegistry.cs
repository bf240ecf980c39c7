// Stand-in for the SECS/GEM library's variable registry contract; not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsGemVariableRegistry
{
    bool TryGetStatusVariable(uint svid, [MaybeNullWhen(false)] out SecsGemVariableDef variable);
    SecsItem GetValue(SecsGemVariableDef variable);
}
