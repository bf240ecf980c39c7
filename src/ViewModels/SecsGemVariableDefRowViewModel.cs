/*
 * Editable row for one status variable definition. It adds the SVID and a built-in flag to the
 * shared row fields, and ToModel copies the current values back into a new SecsGemVariableDef.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

using BRAVANIA.SecsGem.Gem.Definitions;

public sealed class SecsGemVariableDefRowViewModel : SecsGemValueSrcRowViewModelBase
{
    private bool _builtIn;
    private uint _variableId;

    public SecsGemVariableDefRowViewModel(SecsGemVariableDef definition, bool isBuiltIn = false)
    {
        // IsBuiltIn goes through its private setter before the shared fields load; the SVID is
        // written straight to its field.
        IsBuiltIn = isBuiltIn;
        _variableId = definition.Svid;
        InitializeSharedFields(
            definition.Name,
            definition.Value,
            definition.ValueVariablePath,
            definition.ValueSource,
            definition.Type,
            definition.Units);
    }

    public bool IsBuiltIn
    {
        get => _builtIn;
        // Only the constructor assigns this, so the flag stays fixed for the life of the row.
        private set => SetProperty(ref _builtIn, value);
    }

    public uint Svid
    {
        get => _variableId;
        set => SetProperty(ref _variableId, value);
    }

    /// <summary>
    /// Builds a new model on each call; ValueVariableCurrentValue and IsBuiltIn are not carried
    /// over.
    /// </summary>
    public SecsGemVariableDef ToModel()
    {
        return new SecsGemVariableDef
        {
            Svid = Svid,
            Name = Name,
            Value = Value,
            ValueSource = ValueSource,
            ValueVariablePath = ValueVariablePath,
            Type = Type,
            Units = Units
        };
    }
}
