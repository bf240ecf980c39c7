// Stand-in for the platform's JSON store interface; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public interface IJsonStore
{
    /// <summary>Returns default when the file does not exist.</summary>
    T? ReadOrDefault<T>(string path);

    /// <summary>Writes a temporary file beside the target and moves it over the target.</summary>
    void WriteAtomic<T>(string path, T value);
}
