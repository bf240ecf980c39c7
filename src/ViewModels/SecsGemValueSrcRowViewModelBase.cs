/*
 * Shared base for editable rows that describe a named value with a type, units and a value source.
 * The source is held as a SelectedValueSource option. ValueSource exposes that option as a string,
 * and IsFixedConstant and IsVariableSource are derived from it, so one change raises notifications
 * for all three. Derived rows load their data through InitializeSharedFields, which writes the
 * fields directly.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.UI.Foundation.Mvvm;

public abstract class SecsGemValueSrcRowViewModelBase : ObservableObject
{
    private string _name = string.Empty;
    private string _value = string.Empty;
    private string _valueVariablePath = string.Empty;
    private string _valueVariableCurrentValue = string.Empty;
    /// <summary>
    /// New rows default to a fixed constant of type U4.
    /// </summary>
    private SecsGemValueSourceOptionViewModel _selectedValueSource = SecsGemValueSourceOptionViewModel.FromValue(SecsGemValueSources.FixedConstant);
    private string _type = SecsGemValueTypes.U4;
    private string _units = string.Empty;

    protected SecsGemValueSrcRowViewModelBase()
    {
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string ValueVariablePath
    {
        get => _valueVariablePath;
        set => SetProperty(ref _valueVariablePath, value);
    }

    public string ValueVariableCurrentValue
    {
        get => _valueVariableCurrentValue;
        set => SetProperty(ref _valueVariableCurrentValue, value);
    }

    public string ValueSource
    {
        get => SelectedValueSource.Value;
        // Any assigned string is normalized through FromValue and then passes through the same
        // change logic as picking an option.
        set => SelectedValueSource = SecsGemValueSourceOptionViewModel.FromValue(value);
    }

    public bool IsFixedConstant => ValueSource == SecsGemValueSources.FixedConstant;

    public bool IsVariableSource => !IsFixedConstant;

    public SecsGemValueSourceOptionViewModel SelectedValueSource
    {
        get => _selectedValueSource;
        set
        {
            // A null option falls back to whatever FromValue yields for null.
            SecsGemValueSourceOptionViewModel normalized = value ?? SecsGemValueSourceOptionViewModel.FromValue(null);
            // Reselecting the current option clears nothing and raises no extra notifications.
            if (!SetProperty(ref _selectedValueSource, normalized))
            {
                return;
            }

            // Switching to a fixed constant clears the variable path and its current value;
            // switching to a variable source leaves Value as it is.
            if (IsFixedConstant)
            {
                ValueVariablePath = string.Empty;
                ValueVariableCurrentValue = string.Empty;
            }

            // The derived properties have no backing fields, so they are notified by hand after
            // the option changes.
            OnPropertyChanged(nameof(ValueSource));
            OnPropertyChanged(nameof(IsFixedConstant));
            OnPropertyChanged(nameof(IsVariableSource));
        }
    }

    public IReadOnlyList<SecsGemValueSourceOptionViewModel> ValueSourceOptions => SecsGemValueSourceOptionViewModel.All;

    public IReadOnlyList<SecsGemTypeOptionViewModel> TypeOptions => SecsGemTypeOptionViewModel.All;

    public string Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    public string Units
    {
        get => _units;
        set => SetProperty(ref _units, value);
    }

    /// <summary>
    /// Writes the backing fields directly, so no change notifications are raised and the variable
    /// path is not cleared; ValueVariableCurrentValue is not set and keeps its empty default. The
    /// derived row calls this from its constructor.
    /// </summary>
    protected void InitializeSharedFields(
        string name,
        string value,
        string valueVariablePath,
        string valueSource,
        string type,
        string units)
    {
        _name = name;
        _value = value;
        _valueVariablePath = valueVariablePath;
        _selectedValueSource = SecsGemValueSourceOptionViewModel.FromValue(valueSource);
        _type = type;
        _units = units;
    }
}
