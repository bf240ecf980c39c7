// Stand-in for the platform's recipe workbench service; not part of the plug-in.
using BRAVANIA.Recipe.Models;

namespace BRAVANIA.Recipe.Abstractions;

public interface IRecipeWorkbenchService
{
    Task<RecipeEntity?> FindRecipeByNameOrKeyAsync(string nameOrKey, CancellationToken cancellationToken = default);

    /// <summary>pageIndex starts at 1.</summary>
    Task<IReadOnlyList<RecipeEntity>> ListRecipesAsync(string? filter, int pageIndex, int pageSize, CancellationToken cancellationToken = default);

    Task<RecipeEntity> CreateRecipeAsync(RecipeEntity recipe, CancellationToken cancellationToken = default);

    Task<RecipeVersion> SaveNewVersionAsync(Guid recipeId, string comment, string dataJson, string? setup, Guid profileRef, Guid? processId, string user, CancellationToken cancellationToken = default);

    Task<bool> SoftDeleteRecipeAsync(Guid recipeId, string reason, string user, CancellationToken cancellationToken = default);

    Task<RecipeVersion?> GetRecipeVersionAsync(Guid recipeId, int versionNo, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RecipeVersion>> GetRecipeVersionsAsync(Guid recipeId, CancellationToken cancellationToken = default);
}
