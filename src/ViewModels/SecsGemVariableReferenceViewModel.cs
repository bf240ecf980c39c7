/*
 * Immutable reference to a variable by kind, numeric id and name; DisplayName joins the three in
 * that order with single spaces.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

public sealed class SecsGemVariableReferenceViewModel
{
    public SecsGemVariableReferenceViewModel(string kind, uint id, string name)
    {
        Kind = kind;
        Id = id;
        Name = name;
    }

    public string Kind { get; }

    public uint Id { get; }

    public string Name { get; }

    public string DisplayName => $"{Kind} {Id} {Name}";
}
