// Stand-in for the SECS/GEM library's settings contract; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Definitions;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsGemSettings
{
    SecsGemOptions LoadOptions();
    IReadOnlyList<SecsGemVariableDef> LoadVariableDefinitions();
    IReadOnlyList<SecsGemDataVariableDef> LoadDataVariableDefinitions();
    IReadOnlyList<SecsGemEventDef> LoadEventDefinitions();
    IReadOnlyList<SecsGemAlarmDef> LoadAlarmDefinitions();
    bool TryUpdateEquipmentConstantCurrentValue(uint ecid, string currentValue);
}
