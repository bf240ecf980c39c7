// Stand-in for the SECS/GEM library's variable registry; not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>Status variables as the settings hold them now; a value becomes an item of the variable's type (blank = U4).</summary>
public sealed class SecsGemVariableRegistry : ISecsGemVariableRegistry
{
    private readonly ISecsGemSettings _settings;

    public SecsGemVariableRegistry(ISecsGemSettings settings) => _settings = settings;

    public bool TryGetStatusVariable(uint svid, [MaybeNullWhen(false)] out SecsGemVariableDef variable)
    {
        variable = _settings.LoadVariableDefinitions().FirstOrDefault(item => item.Svid == svid);
        return variable is not null;
    }

    public SecsItem GetValue(SecsGemVariableDef variable)
        => SecsItemText.CreateItem(string.IsNullOrWhiteSpace(variable.Type) ? "U4" : variable.Type, variable.Value);
}
