namespace Plugin.Automation.SecsGem.ViewModels;

/// <summary>
/// Category node of the GEM definition tree; Key is one of GemDefCategoryKeys.
/// </summary>
public sealed class GemDefCategoryViewModel
{
    public GemDefCategoryViewModel(string key, string displayName, string idRange)
    {
        Key = key;
        DisplayName = displayName;
        IdRange = idRange;
    }

    public string Key { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Display text only, e.g. "1000-1999"; the ranges themselves are not enforced here.
    /// </summary>
    public string IdRange { get; }
}
