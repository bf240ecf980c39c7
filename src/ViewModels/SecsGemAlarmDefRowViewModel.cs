namespace Plugin.Automation.SecsGem.ViewModels;

using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.UI.Foundation.Mvvm;

/// <summary>
/// Editable grid row for one alarm definition, converted back to the model with ToModel.
/// </summary>
public sealed class SecsGemAlarmDefRowViewModel : ObservableObject
{
    private bool _enabled;
    private uint _alarmId;
    private string _name = string.Empty;
    private string _alarmText = string.Empty;
    private string _sourceAlarmId = string.Empty;
    private string _associatedVariableIdsText = string.Empty;

    public SecsGemAlarmDefRowViewModel(SecsGemAlarmDef definition)
    {
        _enabled = definition.Enabled;
        _alarmId = definition.AlId;
        _name = definition.Name;
        _alarmText = definition.AlarmText;
        _sourceAlarmId = definition.SourceAlarmId;
        _associatedVariableIdsText = definition.AssociatedVariableIdsText;
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public uint AlId
    {
        get => _alarmId;
        set => SetProperty(ref _alarmId, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// ALTX sent to the host with S5F1.
    /// </summary>
    public string AlarmText
    {
        get => _alarmText;
        set => SetProperty(ref _alarmText, value);
    }

    /// <summary>
    /// The platform alarm this ALID mirrors; empty when the alarm is not linked.
    /// </summary>
    public string SourceAlarmId
    {
        get => _sourceAlarmId;
        set => SetProperty(ref _sourceAlarmId, value);
    }

    /// <summary>
    /// SVIDs/DVIDs as free text ("2001,3000"); parsed by the settings page only for validation.
    /// </summary>
    public string AssociatedVariableIdsText
    {
        get => _associatedVariableIdsText;
        set => SetProperty(ref _associatedVariableIdsText, value);
    }

    public SecsGemAlarmDef ToModel()
    {
        return new SecsGemAlarmDef
        {
            Enabled = Enabled,
            AlId = AlId,
            Name = Name,
            AlarmText = AlarmText,
            SourceAlarmId = SourceAlarmId,
            AssociatedVariableIdsText = AssociatedVariableIdsText
        };
    }
}
