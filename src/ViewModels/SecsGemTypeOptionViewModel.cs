/*
 * Fixed list of SECS-II item format codes offered as type choices; ToString returns the code, so
 * list controls show it directly.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

public sealed class SecsGemTypeOptionViewModel
{
    public SecsGemTypeOptionViewModel(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public override string ToString() => Value;

    /// <summary>
    /// A single shared list built once; the row view models return this same instance as
    /// TypeOptions.
    /// </summary>
    public static IReadOnlyList<SecsGemTypeOptionViewModel> All { get; } =
    [
        new("U1"),
        new("U2"),
        new("U4"),
        new("U8"),
        new("I1"),
        new("I2"),
        new("I4"),
        new("I8"),
        new("F4"),
        new("F8"),
        new("A"),
        new("B")
    ];
}
