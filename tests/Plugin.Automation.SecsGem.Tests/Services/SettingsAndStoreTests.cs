/*
 * Tests the settings service and the process-program store against real files in a temporary
 * folder. SettingsFolder writes SecsGemOptions into a machine definition under Automation/SecsGem,
 * builds settings services over that file and the state folder, and deletes it all on Dispose. The
 * tests cover invalid options being refused at load and at save, equipment-values.json overriding
 * defined values, and the rules for writable variables, constant changes and recipe uploads.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.SecsGem.Gem.Definitions;
using Plugin.Automation.SecsGem.Services;

namespace Plugin.Automation.SecsGem.Tests.Services;

/// <summary>A temp folder holding a machine definition, the JSON store and the state folder.</summary>
internal sealed class SettingsFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh temp directory, so every test starts with no files.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("secsgem-t4-").FullName;
    public JsonFileStore Store { get; } = new();
    public StoragePathService Paths => new(Path.Combine(Dir, "state"));
    public MachineDefinitionFile File => new(Path.Combine(Dir, "machine-definition.json"));
    public string ValuesPath => Paths.GetStatePath("secs-gem", "equipment-values.json");

    public SettingsFolder(SecsGemOptions options) => Write(options);

    public void Write(SecsGemOptions options)
    {
        var definition = new MachineDefinition();
        definition.WriteConfiguration("Automation", options, "SecsGem");
        System.IO.File.WriteAllText(File.FilePath, definition.ToJson());
    }

    public string Text() => System.IO.File.ReadAllText(File.FilePath);
    public SecsGemOptions Read() => File.Capture().ReadConfiguration<SecsGemOptions>("Automation", "SecsGem");
    /// <summary>
    /// Each call builds a new service over the same files, which the tests use to check that
    /// changes were persisted.
    /// </summary>
    public SecsGemSettingsService Service() => new(File, File, Store, Paths);
    public void Dispose() => Directory.Delete(Dir, true);
}

public sealed class SettingsAndStoreTests
{
    private static readonly SecsGemOptions Defined = new()
    {
        SpoolingEnabled = false,
        VariableDefinitions = [new() { Svid = 2001, Value = "1" }, new() { Svid = 2002, Value = "2", Writable = true }],
        EquipmentConstantDefinitions = [new() { EcId = 1001, CurrentValue = "10" }]
    };

    [Theory]
    [InlineData("noEap")]
    [InlineData("duplicateId")]
    public void InvalidOptions_AreRefusedAtLoadAndSave(string fault)
    {
        // Each case builds a connection list the service must refuse, one per case name.
        SecsGemConnectionOptions[] connections = fault switch
        {
            "noEap" => [new() { ConnectionId = "RfidHost1", Purpose = SecsGemConnectionPurpose.Rfid }],
            _ => [new(), new() { ConnectionId = "eaphost", Purpose = SecsGemConnectionPurpose.Rfid, Port = 5001 }]
        };
        var bad = new SecsGemOptions { Connections = connections };
        using var folder = new SettingsFolder(bad);
        Assert.Throws<InvalidDataException>(() => folder.Service());

        folder.Write(new SecsGemOptions());
        var service = folder.Service();
        var before = folder.Text();
        // The refusal must come before anything is written, so the file text stays unchanged.
        Assert.Throws<InvalidDataException>(() => service.Save(service.BeginEdit(), bad));
        Assert.Equal(before, folder.Text());
    }

    [Fact]
    public void StateFile_OverridesConstantVariableValuesAndSpooling()
    {
        using var folder = new SettingsFolder(Defined);
        folder.Store.WriteAtomic(folder.ValuesPath, new SecsGemSettingsService.ValueState
        {
            SpoolingEnabled = true,
            Constants = { [1001] = "42", [1999] = "stale" },
            Variables = { [2002] = "7" }
        });
        var service = folder.Service();

        Assert.True(service.LoadOptions().SpoolingEnabled);
        Assert.Equal("42", Assert.Single(service.LoadEquipmentConstantDefinitions()).CurrentValue);
        // SVID 2001 keeps its defined 1, while 2002 takes 7 from the state file.
        Assert.Equal(["1", "7"], service.LoadVariableDefinitions().Select(v => v.Value));
    }

    [Fact]
    public void OnlyWritableStatusVariables_TakeAValue()
    {
        using var folder = new SettingsFolder(Defined);
        var service = folder.Service();

        // Both the read-only 2001 and the unknown 2999 return false; only 2002 changes, and a new
        // service reads 9 back.
        Assert.False(service.TryUpdateVariableValue(2001, "9"));
        Assert.False(service.TryUpdateVariableValue(2999, "9"));
        Assert.True(service.TryUpdateVariableValue(2002, "9"));
        Assert.Equal(["1", "9"], folder.Service().LoadVariableDefinitions().Select(v => v.Value));
    }

    [Fact]
    public void EquipmentConstantChange_RaisesItsEvent()
    {
        using var folder = new SettingsFolder(Defined);
        var service = folder.Service();
        var raised = new List<(uint, string)>();
        service.EquipmentConstantValueChanged += (ecid, value) => raised.Add((ecid, value));

        // The event fires only for a successful update, so the unknown 1002 raises nothing.
        Assert.False(service.TryUpdateEquipmentConstantCurrentValue(1002, "5"));
        Assert.True(service.TryUpdateEquipmentConstantCurrentValue(1001, "55"));
        Assert.Equal([(1001u, "55")], raised);
        Assert.Equal("55", folder.Service().LoadEquipmentConstantDefinitions()[0].CurrentValue);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RecipeUpload_CreatesUnknownRecipe_VersionOnlyWithAutoRelease(bool autoRelease)
    {
        using var folder = new SettingsFolder(new SecsGemOptions { AutoReleaseUploadedProcessPrograms = autoRelease });
        var recipes = new RecipeServiceDouble();
        var store = new RecipeProcessProgramStore(recipes, folder.Service());

        await store.SaveAsync("PP1", "BODY1");
        // A second upload as pp1 lands on the same recipe, so names match ignoring case. Versions
        // are created only with auto release, and only then does FindAsync return the latest body;
        // otherwise it returns null.
        await store.SaveAsync("pp1", "BODY2");

        var recipe = Assert.Single(recipes.Recipes);
        Assert.Equal(("PP1", "PP1"), (recipe.Name, recipe.Key));
        Assert.Equal(autoRelease ? new[] { "BODY1", "BODY2" } : [], recipes.Versions.Select(v => v.DataJson));
        Assert.Equal(autoRelease ? "BODY2" : null, (await store.FindAsync("PP1"))?.Body);
    }
}
