// Stand-in for the platform's machine definition: a JSON document of sections; not part of the plug-in.
using System.Text.Json;
using System.Text.Json.Nodes;
using BRAVANIA.Core.Abstractions;

namespace BRAVANIA.Machine.Configuration;

/// <summary>
/// Sections hold keyed configuration values, e.g. { "Automation": { "SecsGem": { ... } } }.
/// Values use the JSON store's options (enums as strings, TimeSpan as "00:00:45").
/// </summary>
public sealed class MachineDefinition
{
    private readonly JsonObject _root;

    public MachineDefinition(JsonObject? root = null) => _root = root ?? new JsonObject();

    public static MachineDefinition Parse(string json)
        => new(JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Machine definition is not a JSON object."));

    /// <summary>Throws KeyNotFoundException when the section or key is missing.</summary>
    public T ReadConfiguration<T>(string section, string key)
    {
        var node = _root[section]?[key]
                   ?? throw new KeyNotFoundException($"Machine definition has no configuration {section}/{key}.");
        return node.Deserialize<T>(JsonFileStore.Options)
               ?? throw new InvalidDataException($"Machine definition configuration {section}/{key} is null.");
    }

    public void WriteConfiguration<T>(string section, T value, string key)
    {
        if (_root[section] is not JsonObject sectionNode)
        {
            sectionNode = new JsonObject();
            _root[section] = sectionNode;
        }
        sectionNode[key] = JsonSerializer.SerializeToNode(value, JsonFileStore.Options);
    }

    public MachineDefinition Copy() => new((JsonObject)_root.DeepClone());

    public string ToJson() => _root.ToJsonString(JsonFileStore.Options);
}
