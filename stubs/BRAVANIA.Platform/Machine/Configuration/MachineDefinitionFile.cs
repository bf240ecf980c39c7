// Stand-in for the platform's machine definition document: one JSON file; not part of the plug-in.
namespace BRAVANIA.Machine.Configuration;

/// <summary>Serves both the active definition and the editable document from the same file.</summary>
public sealed class MachineDefinitionFile(string path) : IActiveMachineDefinition, IMachineDocument
{
    private readonly object _sync = new();

    public string FilePath { get; } = Path.GetFullPath(path);

    /// <summary>A missing file reads as an empty definition.</summary>
    public MachineDefinition Capture()
    {
        lock (_sync)
            return File.Exists(FilePath) ? MachineDefinition.Parse(File.ReadAllText(FilePath)) : new MachineDefinition();
    }

    public MachineDefinitionEdit BeginEdit()
    {
        var baseline = Capture();
        return new MachineDefinitionEdit(baseline.Copy(), baseline);
    }

    public MachineDefinition Save(MachineDefinitionEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tempPath = $"{FilePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tempPath, edit.Definition.ToJson());
            File.Move(tempPath, FilePath, overwrite: true);
        }
        return edit.Definition.Copy();
    }
}
