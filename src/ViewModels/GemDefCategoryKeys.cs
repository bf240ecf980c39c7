/*
 * String keys for six GEM definition categories, each value equal to its constant name, plus a log
 * filter that chooses between all entries and connection entries.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

public static class GemDefCategoryKeys
{
    public const string EquipmentConstants = "EquipmentConstants";
    public const string StatusVariables = "StatusVariables";
    public const string CollectionEvents = "CollectionEvents";
    public const string Alarms = "Alarms";
    public const string DataVariables = "DataVariables";
    public const string Reports = "Reports";
}

public enum SecsGemLogConnectionFilterKind
{
    All,
    Connection
}
