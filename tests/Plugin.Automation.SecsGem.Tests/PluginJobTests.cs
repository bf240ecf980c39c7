/*
 * Runs the SECS/GEM plug-in end to end. Each test starts it through the harness, connects an HSMS
 * test host and exchanges SECS-II messages. It then checks the replies, the events the plug-in
 * publishes on the bus, or the JSON state files it writes. Helpers at the bottom build message
 * bodies (L, A, U4) and read values out of replies (U, Ack, Bool), so each test reads as
 * stream/function pairs and item positions. Reports, jobs and host definitions are also checked
 * again after RestartAsync brings the plug-in back up.
 */
using System.Net;
using System.Net.Sockets;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Events;
using BRAVANIA.Process.Events;
using BRAVANIA.Process.Models;
using BRAVANIA.SecsGem.Gem.Events;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Secs2;
using Plugin.Automation.SecsGem.Events;
using Plugin.Automation.SecsGem.Jobs;
using Plugin.Automation.SecsGem.Persistence;
using Plugin.Automation.SecsGem.Services;
using Prism.Events;
using static Plugin.Automation.SecsGem.Tests.PluginHarness;

namespace Plugin.Automation.SecsGem.Tests;

/// <summary>The jobs through the plug-in's start, with a test host playing the EAP host.</summary>
public sealed class PluginJobTests
{
    [Fact]
    public async Task Lifecycle_StartListensAndEnablesCommunication_StopSeparatesTheHost()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        // S1F13 with an empty body asks to establish communication; the first item of the reply is
        // the acknowledge byte, where 0 means accepted.
        Assert.Equal(0, Ack((await SendAsync(host, 1, 13, L())).Items[0]));
        await h.StopAsync();
        // Stopping must both send a Separate request and close the socket, and SeparatedAsync
        // checks each in turn.
        await SeparatedAsync(host);
    }

    [Fact]
    public async Task Connector_TellsTheLink_AndItsDisconnectSeparatesTheSelectedSession()
    {
        await using var h = await StartAsync();
        // The connector reports no link while the plug-in only listens; it turns true once a host
        // has connected.
        Assert.False(h.Connector.IsConnected);
        var host = await h.ConnectHostAsync();
        Assert.True(h.Connector.IsConnected);
        // A disconnect from the plug-in side separates the selected session the same way a stop
        // does.
        await h.Connector.DisconnectAsync();
        await SeparatedAsync(host);
        Assert.False(h.Connector.IsConnected);
    }

    [Fact]
    public async Task StopAndAFailingStartsRollback_LeaveNoBridgeToReportAnEvent()
    {
        await using var h = await StartAsync();
        var firstBus = h.Bus;
        h.Chambers.Down = true;
        // RestartAsync stops the running plug-in, then the new start fails on the process system.
        await Assert.ThrowsAsync<InvalidOperationException>(h.RestartAsync);
        // Publishing on both the old bus and the current one shows that no bridge is left on
        // either: the stop detached the first and the failed start rolled back its own.
        firstBus.GetEvent<PubSubEvent<ProcessStateChangedEvent>>().Publish(Executing);
        h.Publish(Executing);
        // An absent report gives nothing to await, so the test waits a fixed 500 ms. With no host
        // connected a report would land in the spool, which is why the spool is counted.
        await Task.Delay(500);
        Assert.Equal(0, SpooledS6F11(h));
    }

    [Fact]
    public async Task ProcessJob_IsCreatedCommandedAndListed()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        // S16F11 creates the job; item 1 of the S16F12 reply is the acceptance flag.
        Assert.True(Bool((await SendAsync(host, 16, 11, PrJobCreate("PJ1"))).Items[1]));
        // S16F5 with data id 1, job PJ1 and command CANCEL with no parameters; item 0 of the reply
        // is the acceptance flag.
        Assert.True(Bool((await SendAsync(host, 16, 5, L(L(U4(1), A("PJ1")), L(A("CANCEL"), L())))).Items[0]));
        // S16F17 lists jobs; the cancelled job is reported as PROCESS_COMPLETE.
        Assert.Equal([("PJ1", "PROCESS_COMPLETE")], Jobs(await SendAsync(host, 16, 17, L())));
    }

    [Fact]
    public async Task AutoStartControlJob_DrivesItsProcessJob_ReportsToTheHostAndPublishesItsStates()
    {
        await using var h = await StartAsync();
        // Record collects every published control-job state, so the order can be checked once the
        // reports are in.
        var states = h.Record((SecsGemControlJobStateChangedEvent e) => e.CurrentState);
        var host = await h.ConnectHostAsync();
        await CreateControlJobAsync(host);
        // CJ Select and Start (5110), PJ Setup and Start (5100).
        var ceids = new List<ulong>();
        // Item 1 of each S6F11 is the CEID. The two jobs' reports may interleave, so the CEIDs are
        // sorted before comparing.
        while (ceids.Count < 4)
            ceids.Add(U((await NextAsync(host, 6, 11)).Items[1]));
        Assert.Equal(new ulong[] { 5100, 5100, 5110, 5110 }, ceids.Order());
        // Only the first two states are compared, because the job may move past Executing before
        // the assertion runs.
        Assert.Equal([SecsGemControlJobState.Selected, SecsGemControlJobState.Executing], states.Take(2));
    }

    [Fact]
    public async Task ProcessJobInProcessing_RunsOnTheSemiEntryToComplete()
    {
        await using var h = await StartAsync();
        var states = h.Record((SecsGemProcessJobStateChangedEvent e) => e.CurrentState);
        var host = await h.ConnectHostAsync();
        await CreateControlJobAsync(host);
        // The control job starts PJ1 on its own, so the test polls for ProcessComplete instead of
        // sleeping.
        await UntilAsync(() => states.Contains(SecsGemProcessJobState.ProcessComplete));
        // The semi double records one run call per process job, tagged with the job id.
        Assert.Equal(["run:PJ1"], h.Semi.Calls);
        Assert.Equal([("PJ1", "PROCESS_COMPLETE")], Jobs(await SendAsync(host, 16, 17, L())));
    }

    [Fact]
    public async Task EquipmentStateChange_ReachesTheHostAsTheCeidMappedToTheTreesState()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        // The event carries no state of its own, so the CEID comes from the mapping for the device
        // tree's current state.
        h.Publish(new EqpStateChangedEvent());
        Assert.Equal(5200ul, U((await NextAsync(host, 6, 11)).Items[1]));
    }

    [Fact]
    public async Task ChamberRunning_ReachesTheHostAsTheMappedStartedCeid()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        var run = Guid.NewGuid();
        // The chamber's current record must carry the same run id and status as the event;
        // otherwise the process bridge treats the event as stale and publishes nothing.
        h.Chambers.Current["PM1"] = new(run, "RCP1", ProcessStatus.Running);
        h.Publish(new ProcessStatusChangedEvent("PM1", run, ProcessStatus.Running));
        Assert.Equal(5000ul, U((await NextAsync(host, 6, 11)).Items[1]));
    }

    [Fact]
    public async Task AcceptedTrace_SendsS6F1SamplesGroupedByRepgsz()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        // TRID 9, DSPER "5" (50 ms), TOTSMP 5, REPGSZ 2, SVID 2001.
        Assert.Equal(0, Ack(await SendAsync(host, 2, 23, L(U4(9), A("5"), U4(5), U4(2), L(U4(2001))))));
        var groups = new List<SecsItem>();
        // S6F1 messages are gathered until five samples have arrived. TOTSMP 5 with REPGSZ 2 gives
        // groups of 2, 2 and 1.
        while (groups.Sum(g => g.Items[1].Items.Count) < 5)
            groups.Add(await NextAsync(host, 6, 1));
        Assert.Equal([2, 2, 1], groups.Select(g => g.Items[1].Items.Count));
        Assert.All(groups, g => Assert.Equal(9ul, U(g.Items[0])));
        // The first sample's first value is 3, the same value report 7001 carries for SVID 2001 in
        // the next test.
        Assert.Equal(3ul, U(groups[0].Items[1].Items[0].Items[0]));
    }

    [Fact]
    public async Task HostDefinedReportsAndLinks_AreAppliedAgainAtTheNextStart()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        // These three messages define report 7001 over SVID 2001 (S2F33), link it to CEID 5000
        // (S2F35) and enable that event (S2F37); each acknowledge must be 0.
        Assert.Equal(0, Ack(await SendAsync(host, 2, 33, L(U4(1), L(L(U4(7001), L(U4(2001))))))));
        Assert.Equal(0, Ack(await SendAsync(host, 2, 35, L(U4(2), L(L(U4(5000), L(U4(7001))))))));
        Assert.Equal(0, Ack(await SendAsync(host, 2, 37, L(SecsItem.Boolean(true), L(U4(5000))))));

        // The restart separates the old session, so the host reconnects, and the definitions must
        // be reloaded from persisted state.
        await h.RestartAsync();
        host = await h.ConnectHostAsync();
        // The platform's process start is mapped to CEID 5000, which now carries report 7001.
        h.Publish(Executing);
        var report = await NextAsync(host, 6, 11);
        Assert.Equal(5000ul, U(report.Items[1]));
        // Item 2 of S6F11 is the report list. It must hold exactly report 7001 with one value, 3.
        var linked = Assert.Single(report.Items[2].Items);
        Assert.Equal((7001ul, 3ul), (U(linked.Items[0]), U(Assert.Single(linked.Items[1].Items))));
    }

    [Fact]
    public async Task MappedAlarm_SetThenClear_ReachTheHostAsS5F1InOrder()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        var alarm = new Alarm { AlarmId = "DOOR_OPEN", MessageInfo = new AlarmMessageInfo { DefaultText = "Door open" } };
        h.Publish(new AlarmChangedEvent(AlarmChangeKind.Triggered, alarm));
        h.Publish(new AlarmChangedEvent(AlarmChangeKind.Cleared, alarm));
        // Both changes are published before anything is read, so the test checks that the set
        // arrives before the clear. In the first byte, 0x80 marks a set alarm and 0 a clear;
        // DOOR_OPEN is mapped to ALID 4001.
        var set = await NextAsync(host, 5, 1);
        var clear = await NextAsync(host, 5, 1);
        Assert.Equal((0x80, 4001ul, "Door open"), (Ack(set.Items[0]), U(set.Items[1]), set.Items[2].GetString()));
        Assert.Equal((0, 4001ul), (Ack(clear.Items[0]), U(clear.Items[1])));
    }

    [Fact]
    public async Task S2F15_WritesTheConstantToTheSettingsStateFile()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        Assert.Equal(0, Ack(await SendAsync(host, 2, 15, L(L(U4(1001), A("20"))))));
        // The new constant must already be in equipment-values.json when the acknowledge arrives,
        // so the file is read directly instead of through the plug-in.
        var values = new JsonFileStore().ReadOrDefault<SecsGemSettingsService.ValueState>(h.StatePath("equipment-values.json"));
        Assert.Equal("20", values!.Constants[1001]);
    }

    [Fact]
    public async Task ProcessProgram_SentWithS7F3_IsKeptByTheRecipeService_AndComesBackWithS7F5()
    {
        await using var h = await StartAsync();
        var host = await h.ConnectHostAsync();
        Assert.Equal(0, Ack(await SendAsync(host, 7, 3, L(A("PP1"), A("STEP1;STEP2")))));
        // S7F5 returns the program id followed by its body.
        var program = await SendAsync(host, 7, 5, A("PP1"));
        Assert.Equal(["PP1", "STEP1;STEP2"], program.Items.Select(item => item.GetString()));
        // Exactly one recipe version, whose data is the body, shows that the program went through
        // the recipe service.
        Assert.Equal("STEP1;STEP2", Assert.Single(h.Recipes.Versions).DataJson);
    }

    [Fact]
    public async Task SpooledReportsAndJobs_AreStillThereAfterRestart()
    {
        await using var h = await StartAsync();
        // No host is connected yet, so the report goes to the spool file.
        h.Publish(Executing);
        await UntilAsync(() => SpooledS6F11(h) == 1);
        var host = await h.ConnectHostAsync();
        Assert.True(Bool((await SendAsync(host, 16, 11, PrJobCreate("PJ1"))).Items[1]));

        await h.RestartAsync();
        // A second report spooled after the restart joins the restored one.
        h.Publish(Executing);
        await UntilAsync(() => SpooledS6F11(h) == 2);
        host = await h.ConnectHostAsync();
        // Without a control job the job never runs, so it comes back after the restart still
        // QUEUED.
        Assert.Equal([("PJ1", "QUEUED")], Jobs(await SendAsync(host, 16, 17, L())));
    }

    [Fact]
    public async Task S16F11_IsRefusedWhileNotOnlineRemote()
    {
        // Only the first connection's initial control mode changes to OnlineLocal; the rest of the
        // options stay as the harness builds them.
        await using var h = await StartAsync(o => o with { Connections = [o.Connections[0] with { InitialControlMode = GemControlMode.OnlineLocal }] });
        var host = await h.ConnectHostAsync();
        var reply = await SendAsync(host, 16, 11, PrJobCreate("PJ1"));
        Assert.False(Bool(reply.Items[1]));
        // The refusal sets the flag to false and puts code 12 in the first error entry; no job is
        // created.
        Assert.Equal(12ul, U(reply.Items[2].Items[0].Items[0]));
        Assert.Empty((await SendAsync(host, 16, 17, L())).Items);
    }

    [Fact]
    public async Task StartWithItsPortTaken_LogsTheListenerFailure_AndTheOtherJobsStillRun()
    {
        // Port 0 lets the OS choose a free port, which the blocker then holds so the plug-in's
        // listener cannot bind.
        var blocker = new TcpListener(IPAddress.Any, 0);
        blocker.Start();
        try
        {
            await using var h = await StartAsync(port: HsmsTestHost.PortOf(blocker));
            // Start must not throw; the listener failure only shows up as an ERROR line in the
            // log.
            Assert.Contains(h.Log.Lines, line => line.StartsWith("ERROR ") && line.Contains("自动监听启动失败"));
            h.Publish(Executing);
            // The spool still grows, so the other jobs started despite the failed listener.
            await UntilAsync(() => SpooledS6F11(h) == 1);

            blocker.Stop();
            // Once the port is free, ConnectAsync brings the listener up, and a host can connect
            // and create a job.
            await h.Connector.ConnectAsync();
            var host = await h.ConnectHostAsync();
            Assert.True(Bool((await SendAsync(host, 16, 11, PrJobCreate("PJ1"))).Items[1]));
        }
        finally
        {
            blocker.Stop();
        }
    }

    /// <summary>
    /// A process start with program PP1, published by several tests to produce one S6F11 report or
    /// one spooled entry.
    /// </summary>
    private static readonly ProcessStateChangedEvent Executing = new(GemProcessState.Executing, "PP1", "");

    private static async Task SeparatedAsync(HsmsTestHost host)
    {
        // The first message after a stop or disconnect must be a SeparateReq control message, and
        // the following null read shows the socket was closed.
        Assert.Equal(HsmsMessageType.SeparateReq, (await host.ReadAsync())!.Header.SType);
        Assert.Null(await host.ReadAsync());
    }

    private static async Task CreateControlJobAsync(HsmsTestHost host)
    {
        Assert.True(Bool((await SendAsync(host, 16, 11, PrJobCreate("PJ1"))).Items[1]));
        // S14F9 creates control job CJ1 over PJ1 with STARTMETHOD true. Item 2 of the reply holds
        // the status, whose first element is the acknowledge.
        var reply = await SendAsync(host, 14, 9, L(A("CJ1"), A("ControlJob"), L(
            L(A("PROCESSINGCTRLSPEC"), L(A("PJ1"))),
            L(A("STARTMETHOD"), SecsItem.Boolean(true)))));
        Assert.Equal(0, Ack(reply.Items[2].Items[0]));
    }

    private static SecsItem PrJobCreate(string id)
        => L(U4(1), A(id), SecsItem.U1(13), L(L(A("CARRIER1"), L(SecsItem.U1(1)))), L(SecsItem.U1(1), A("RCP1"), L()), SecsItem.Boolean(true));

    private static int SpooledS6F11(PluginHarness h)
        => new JsonFileStore().ReadOrDefault<SecsGemSpoolQueueSnapshot>(h.StatePath("spool-queue.json"))?.Entries.Count(e => (e.Stream, e.Function) == (6, 11)) ?? 0;

    /// <summary>
    /// Turns an S16F18 body into (id, state) pairs taken from the first two items of each job.
    /// </summary>
    private static (string, string)[] Jobs(SecsItem s16f18) => [.. s16f18.Items.Select(job => (job.Items[0].GetString(), job.Items[1].GetString()))];

    private static SecsItem L(params SecsItem[] items) => SecsItem.List(items);
    private static SecsItem A(string text) => SecsItem.Ascii(text);
    private static SecsItem U4(uint value) => SecsItem.U4(value);
    private static ulong U(SecsItem item) => (ulong)item.GetValues()[0];
    /// <summary>
    /// Reads the first data byte of a binary item, which is where single-byte acknowledge and alarm
    /// codes sit.
    /// </summary>
    private static int Ack(SecsItem item) => item.Data.Span[0];
    private static bool Bool(SecsItem item) => (bool)item.GetValues()[0];
}
