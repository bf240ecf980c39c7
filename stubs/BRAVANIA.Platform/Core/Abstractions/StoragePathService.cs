// Stand-in for the platform's storage paths: state files under one base folder; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public sealed class StoragePathService(string baseFolder) : IStoragePathService
{
    public string BaseFolder { get; } = Path.GetFullPath(baseFolder);

    /// <summary>The last segment is the file name; the folders before it are created.</summary>
    public string GetStatePath(params string[] segments)
    {
        var path = Path.Combine([BaseFolder, .. segments]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }
}
