// Stand-in for the platform's resource selection item; not part of the plug-in.
namespace BRAVANIA.Core.Resources;

public sealed class ResourceSelectionItem
{
    public string Path { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string SourceId { get; init; } = string.Empty;

    public string SourceDisplayName { get; init; } = string.Empty;

    public string GroupPath { get; init; } = string.Empty;

    public string TypeId { get; init; } = string.Empty;

    public string TypeDisplayName { get; init; } = string.Empty;

    public string ValueText { get; init; } = string.Empty;
}
