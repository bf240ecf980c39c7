// Stand-in for the platform's JSON store (System.Text.Json, atomic writes); not part of the plug-in.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRAVANIA.Core.Abstractions;

public sealed class JsonFileStore : IJsonStore
{
    /// <summary>
    /// Shared by the stand-in stores: indented, case-insensitive names, enums as strings,
    /// TimeSpan in its invariant "c" form ("00:00:45").
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public T? ReadOrDefault<T>(string path)
    {
        if (!File.Exists(path))
            return default;
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options);
    }

    public void WriteAtomic<T>(string path, T value)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var tempPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = File.Create(tempPath))
                JsonSerializer.Serialize(stream, value, Options);
            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
