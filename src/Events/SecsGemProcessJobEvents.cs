/*
 * Two immutable events about process jobs. One reports a started job with its recipe id, recipe
 * parameters and materials. The other reports a state change as a pair of previous and current
 * process job states.
 */
using BRAVANIA.Core.Events;
using Plugin.Automation.SecsGem.Jobs;

namespace Plugin.Automation.SecsGem.Events;

public sealed class SecsGemProcessJobStartedEvent(
    string processJobId,
    string recipeId,
    IReadOnlyList<SecsGemProcessJobRecipeParameter> recipeParameters,
    IReadOnlyList<SecsGemProcessJobMaterial> materials) : BRAVANIAEventBase
{
    public string ProcessJobId { get; } = processJobId;
    public string RecipeId { get; } = recipeId;
    /// <summary>
    /// Stores the list reference it was given without copying it.
    /// </summary>
    public IReadOnlyList<SecsGemProcessJobRecipeParameter> RecipeParameters { get; } = recipeParameters;
    public IReadOnlyList<SecsGemProcessJobMaterial> Materials { get; } = materials;
}

public sealed class SecsGemProcessJobStateChangedEvent(
    string processJobId,
    SecsGemProcessJobState previousState,
    SecsGemProcessJobState currentState) : BRAVANIAEventBase
{
    public string ProcessJobId { get; } = processJobId;
    public SecsGemProcessJobState PreviousState { get; } = previousState;
    public SecsGemProcessJobState CurrentState { get; } = currentState;
}
