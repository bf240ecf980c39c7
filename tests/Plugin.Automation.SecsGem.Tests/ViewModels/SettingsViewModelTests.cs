/*
 * Checks SecsGemSettingsViewModel against a temporary settings folder seeded with machine options.
 * The tests cover what loading shows, which ids the add commands pick, and how Save rejects
 * invalid edits without touching the file. They also confirm a valid save writes the changes. Each
 * test gets its own folder, disposed in Dispose.
 */
using BRAVANIA.SecsGem.Gem.Definitions;
using Plugin.Automation.SecsGem.Tests.Services;
using Plugin.Automation.SecsGem.ViewModels;

namespace Plugin.Automation.SecsGem.Tests.ViewModels;

public sealed class SettingsViewModelTests : IDisposable
{
    /// <summary>
    /// The gaps are deliberate: ECIDs 1000/1002 and ALIDs 4000/4002 show how each add command picks
    /// its next id.
    /// </summary>
    private readonly SettingsFolder _folder = new(new SecsGemOptions
    {
        Mdln = "EQ",
        SoftRev = "1.0",
        ControlModeEventId = 5100,
        VariableDefinitions = [new() { Svid = 2100, Name = "Temp" }],
        EquipmentConstantDefinitions = [new() { EcId = 1000, Name = "A" }, new() { EcId = 1002, Name = "B" }],
        AlarmDefinitions = [new() { AlId = 4000, Name = "Door" }, new() { AlId = 4002, Name = "Fan" }]
    });

    public void Dispose() => _folder.Dispose();

    // SecsGemDebugViewModel's constructor reaches System.Windows.Application (WPF); these paths never use it.
    private SecsGemSettingsViewModel Create() => new(_folder.Service(), null!);

    [Fact]
    public void Load_ThenAddUsesNextFreeIds()
    {
        var vm = Create();
        Assert.Equal(("EQ", 5100u), (vm.Mdln, vm.ControlModeEventId));
        // No connections are seeded, yet one EapHost row loads; 20 variable rows appear although
        // only SVID 2100 is seeded.
        Assert.Equal("EapHost", Assert.Single(vm.Connections).ConnectionId);
        Assert.Equal(20, vm.VariableDefinitions.Count);

        vm.AddEquipmentConstantDefCommand.Execute(null);
        vm.AddVariableDefCommand.Execute(null);
        vm.AddDataVariableDefCommand.Execute(null);
        vm.AddAlarmDefCommand.Execute(null);
        vm.AddEventDefCommand.Execute(null);
        vm.AddReportDefCommand.Execute(null);
        vm.AddRfidConnectionCommand.Execute(null);

        // The new constant fills the gap at 1001, while the new alarm goes after the highest id to
        // 4003.
        Assert.Equal(1001u, vm.EquipmentConstantDefinitions[^1].EcId);
        Assert.Equal(2019u, vm.VariableDefinitions[^1].Svid);
        Assert.Equal(3000u, vm.DataVariableDefinitions[^1].DvId);
        Assert.Equal(4003u, vm.AlarmDefinitions[^1].AlId);
        Assert.Equal(5000u, vm.EventDefinitions[^1].CeId);
        Assert.Equal(6000u, vm.ReportDefinitions[^1].RptId);
        // The added RFID connection is expected as RfidHost1 on port 5001.
        Assert.Equal(("RfidHost1", 5001), (vm.Connections[^1].ConnectionId, vm.Connections[^1].Port));
    }

    [Theory]
    [InlineData("duplicateId", "设备常量 ECID 1000 重复。")]
    [InlineData("nonAscii", "报警 ALID 4000 名称 只能使用 ASCII 字符，SECS/GEM 不支持中文。")]
    [InlineData("twoEap", "必须且只能配置 1 条 EAP Host 连接。")]
    public void Save_RefusesWithValidationMessage(string fault, string expected)
    {
        var vm = Create();
        // This snapshot lets the test prove a refused save leaves the file untouched.
        var before = _folder.Text();
        if (fault == "duplicateId")
        {
            vm.AddEquipmentConstantDefCommand.Execute(null);
            vm.EquipmentConstantDefinitions[^1].EcId = 1000;
        }
        else if (fault == "nonAscii")
            vm.AlarmDefinitions[0].Name = "门";
        else
            vm.Connections.Add(new SecsGemConnectionRowViewModel(new SecsGemConnectionOptions { ConnectionId = "EapHost2", Port = 5001 }));

        vm.SaveCommand.Execute(null);
        Assert.Equal(expected, vm.StatusMessage);
        Assert.Equal(before, _folder.Text());
    }

    [Fact]
    public void Save_WritesTheMachineDefinition()
    {
        var vm = Create();
        vm.Mdln = "EQ2";
        vm.AddVariableDefCommand.Execute(null);
        vm.SaveCommand.Execute(null);

        Assert.Equal("SECS/GEM 设置已保存，重启软件后生效。", vm.StatusMessage);
        var saved = _folder.Read();
        Assert.Equal("EQ2", saved.Mdln);
        // Saved order follows the rows: the seeded 2100 first, then the added 2019.
        Assert.Equal([2100u, 2019u], saved.VariableDefinitions.Select(v => v.Svid));
        Assert.Equal("EapHost", Assert.Single(saved.Connections).ConnectionId);
    }
}
