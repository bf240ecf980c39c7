/*
 * Serves SECS/GEM process-program lookups, listings, uploads and deletes from the recipe workbench
 * service when one is injected, and from a LocalProcessProgramStore otherwise. Each public method
 * first checks for the workbench service and, if it is absent, hands the call straight to the
 * fallback store. With the service, a PPID is matched to a recipe by name or key, and
 * ResolveRecipeVersionAsync picks which version's JSON becomes the program body. Uploads become
 * new recipe versions only when the AutoReleaseUploadedProcessPrograms option is on.
 */
using BRAVANIA.Recipe.Abstractions;
using BRAVANIA.Recipe.Models;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Services;

namespace Plugin.Automation.SecsGem.Services;

/// <summary>
/// Bridges SECS/GEM process-program messages to the shared recipe repository without duplicating Recipe persistence.
/// </summary>
public sealed class RecipeProcessProgramStore : IProcessProgramStore
{
    /// <summary>
    /// Null means every call goes to _fallbackStore. It is set only in the constructor, so an
    /// instance never switches between the two paths.
    /// </summary>
    private readonly IRecipeWorkbenchService? _recipeWorkbenchService;
    private readonly SecsGemSettingsService _settingsService;
    private readonly LocalProcessProgramStore _fallbackStore;

    public RecipeProcessProgramStore(
        SecsGemSettingsService settingsService,
        LocalProcessProgramStore fallbackStore,
        IRecipeWorkbenchService? recipeWorkbenchService = null)
    {
        _settingsService = settingsService;
        _fallbackStore = fallbackStore;
        _recipeWorkbenchService = recipeWorkbenchService;
    }
    /// <summary>
    /// Builds its own LocalProcessProgramStore from the same settings service instance this store
    /// is given.
    /// </summary>
    public RecipeProcessProgramStore(IRecipeWorkbenchService? recipeWorkbenchService, SecsGemSettingsService settingsService)
        : this(settingsService, new LocalProcessProgramStore(settingsService), recipeWorkbenchService) { }

    public async Task<ProcessProgramRecord?> FindAsync(string ppid, CancellationToken cancellationToken = default)
    {
        if (_recipeWorkbenchService is null)
        {
            return await _fallbackStore.FindAsync(ppid, cancellationToken).ConfigureAwait(false);
        }

        // These argument checks apply only on the repository path; on the fallback path ppid
        // reaches LocalProcessProgramStore unchecked here.
        ArgumentException.ThrowIfNullOrWhiteSpace(ppid);
        var recipe = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(ppid, cancellationToken).ConfigureAwait(false);
        if (recipe is null)
        {
            return null;
        }

        var version = await ResolveRecipeVersionAsync(recipe, cancellationToken).ConfigureAwait(false);
        // A recipe with no resolvable version yields null, the same result as an unknown PPID.
        return version is null ? null : new ProcessProgramRecord(recipe.Name, version.DataJson, version.CreatedAt);
    }

    public async Task<IReadOnlyList<ProcessProgramRecord>> ListAsync(CancellationToken cancellationToken = default)
    {
        if (_recipeWorkbenchService is null)
        {
            return await _fallbackStore.ListAsync(cancellationToken).ConfigureAwait(false);
        }

        // Page 1 with int.MaxValue as the page size requests all recipes in one page, and each
        // recipe then costs one or two more version lookups.
        var recipes = await _recipeWorkbenchService.ListRecipesAsync(filter: null, pageIndex: 1, pageSize: int.MaxValue, cancellationToken: cancellationToken).ConfigureAwait(false);
        var records = new List<ProcessProgramRecord>();
        foreach (var recipe in recipes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var version = await ResolveRecipeVersionAsync(recipe, cancellationToken).ConfigureAwait(false);
            // Recipes without any version are still listed, with an empty body and the recipe's
            // UpdatedAt as the timestamp.
            records.Add(new ProcessProgramRecord(recipe.Name, version?.DataJson ?? string.Empty, version?.CreatedAt ?? recipe.UpdatedAt));
        }

        return records;
    }

    public async Task SaveAsync(string ppid, string body, CancellationToken cancellationToken = default)
    {
        if (_recipeWorkbenchService is null)
        {
            await _fallbackStore.SaveAsync(ppid, body, cancellationToken).ConfigureAwait(false);
            return;
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ppid);
        ArgumentNullException.ThrowIfNull(body);
        // The ?? creates a recipe only when the lookup returns null, and the PPID becomes both its
        // name and its key.
        var recipe = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(ppid, cancellationToken).ConfigureAwait(false) ??
                     await _recipeWorkbenchService.CreateRecipeAsync(new RecipeEntity { Name = ppid, Key = ppid, CreatedBy = "SECS/GEM", UpdatedBy = "SECS/GEM" }, cancellationToken).ConfigureAwait(false);
        var current = await ResolveRecipeVersionAsync(recipe, cancellationToken).ConfigureAwait(false);
        // When this option is off, a missing recipe is still created above but the body is not
        // stored anywhere.
        if (_settingsService.LoadOptions().AutoReleaseUploadedProcessPrograms)
        {
            // Setup, ProfileRef and ProcessId are copied from the resolved version so that only
            // the body changes. With no prior version they are null or default.
            await _recipeWorkbenchService.SaveNewVersionAsync(recipe.RecipeId, "SECS/GEM upload", body, current?.Setup, current?.ProfileRef ?? default, current?.ProcessId, "SECS/GEM", cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<bool> DeleteAsync(string ppid, CancellationToken cancellationToken = default)
    {
        if (_recipeWorkbenchService is null)
        {
            return await _fallbackStore.DeleteAsync(ppid, cancellationToken).ConfigureAwait(false);
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ppid);
        var recipe = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(ppid, cancellationToken).ConfigureAwait(false);
        // The && short-circuits, so an unknown PPID returns false without calling
        // SoftDeleteRecipeAsync.
        return recipe is not null && await _recipeWorkbenchService.SoftDeleteRecipeAsync(recipe.RecipeId, "SECS/GEM S7F17 delete", "SECS/GEM", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the version numbered by CurrentVersionNo. If that number is unset or no version is
    /// returned for it, falls back to the last entry of the full version list, or to null when the
    /// list is empty.
    /// </summary>
    private async Task<RecipeVersion?> ResolveRecipeVersionAsync(RecipeEntity recipe, CancellationToken cancellationToken)
    {
        if (_recipeWorkbenchService is null)
        {
            return null;
        }

        if (recipe.CurrentVersionNo.HasValue)
        {
            var current = await _recipeWorkbenchService.GetRecipeVersionAsync(recipe.RecipeId, recipe.CurrentVersionNo.Value, cancellationToken).ConfigureAwait(false);
            if (current is not null)
            {
                return current;
            }
        }

        var versions = await _recipeWorkbenchService.GetRecipeVersionsAsync(recipe.RecipeId, cancellationToken).ConfigureAwait(false);
        return versions.LastOrDefault();
    }
}
