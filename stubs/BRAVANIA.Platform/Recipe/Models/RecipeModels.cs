// Stand-in for the platform's recipe models; not part of the plug-in.
namespace BRAVANIA.Recipe.Models;

public sealed class RecipeEntity
{
    public Guid RecipeId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    /// <summary>The released version number, or null when none is recorded.</summary>
    public int? CurrentVersionNo { get; set; }

    public string CreatedBy { get; set; } = string.Empty;

    public string UpdatedBy { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; }
}

public sealed class RecipeVersion
{
    public string DataJson { get; set; } = string.Empty;

    public string? Setup { get; set; }

    public Guid ProfileRef { get; set; }

    public Guid? ProcessId { get; set; }

    public DateTime CreatedAt { get; set; }
}
