/*
 * Mutable data classes for a process job, its materials (each a carrier id with slot numbers), and
 * its named recipe parameters. Every string and every list defaults to empty, so a new instance
 * has no null members. A new job starts in Queued with the RecipeOnly method and its creation time
 * set to the local clock.
 */
namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>ProcessJob material definition.</summary>
public sealed class SecsGemProcessJobMaterial
{
    /// <summary>ProcessJob.PRMTRL carrier identifier.</summary>
    public string CarrierId { get; set; } = string.Empty;

    /// <summary>ProcessJob.PRMTRL.SLOT.</summary>
    public List<int> SlotNumbers { get; set; } = [];
}

/// <summary>One object of ProcessJob.PRPARLST.</summary>
public sealed class SecsGemProcessJobRecipeParameter
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Values are kept as strings whatever type they represent.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>ProcessJob object.</summary>
public sealed class SecsGemProcessJob
{
    public string ProcessJobId { get; set; } = string.Empty;
    public bool AutoStart { get; set; }
    /// <summary>
    /// Each material names one carrier with any number of slots, including none.
    /// </summary>
    public List<SecsGemProcessJobMaterial> Materials { get; set; } = [];

    /// <summary>ProcessJob.PRRECPE.RCPID.</summary>
    public string RecipeId { get; set; } = string.Empty;
    public List<SecsGemProcessJobRecipeParameter> RecipeParameters { get; set; } = [];

    /// <summary>ProcessJob.PRRECPE.RCPMTD. Defaults to RecipeOnly.</summary>
    public byte RecipeMethod { get; set; } = SecsGemJobStandard.RecipeMethod.RecipeOnly;

    /// <summary>ProcessJob.PRSTATE.</summary>
    public SecsGemProcessJobState State { get; set; } = SecsGemProcessJobState.Queued;

    /// <summary>Creation time of the ProcessJob.</summary>
    public DateTime CreatedTime { get; set; } = DateTime.Now;
}
