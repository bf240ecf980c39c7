// Stand-in for the SECS/GEM library's settings contract; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Definitions;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsGemSettings
{
    event Action<uint, string>? EquipmentConstantValueChanged;

    SecsGemOptions LoadOptions();
    void SetSpoolingEnabled(bool enabled);
    IReadOnlyList<SecsGemConnectionOptions> LoadConnectionOptions();
    SecsGemConnectionOptions LoadConnectionOptions(string connectionId);
    IReadOnlyList<SecsGemVariableDef> LoadVariableDefinitions();
    IReadOnlyList<SecsGemDataVariableDef> LoadDataVariableDefinitions();
    IReadOnlyList<SecsGemEquipmentConstantDef> LoadEquipmentConstantDefinitions();
    IReadOnlyList<SecsGemReportDef> LoadReportDefinitions();
    IReadOnlyList<SecsGemEventDef> LoadEventDefinitions();
    IReadOnlyList<SecsGemAlarmDef> LoadAlarmDefinitions();
    IReadOnlyList<SecsGemBusinessEventMapping> LoadBusinessEventMappings();
    bool TryUpdateEquipmentConstantCurrentValue(uint ecid, string currentValue);
    bool TryUpdateVariableValue(uint svid, string value);
}
