/*
 * Drives the S16 process-job and S14 control-job stream handlers, and the job manager behind them,
 * by passing HSMS data frames straight to their HandleAsync with no socket in between. The
 * constructor gives every test the same setup: a session in OnlineRemote, a manager wired to an
 * event aggregator and to a publisher that records each CEID, and both handlers sharing that
 * manager and session. Tests build SECS-II bodies with the helpers at the bottom and send them
 * through Send, which also checks the reply header. They read job listings back through S16F17,
 * and acknowledgements and error codes through Flag, Code, Ack and ObjAck.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Secs2;
using Plugin.Automation.SecsGem.Events;
using Plugin.Automation.SecsGem.Jobs;
using Prism.Events;
using PjState = Plugin.Automation.SecsGem.Jobs.SecsGemProcessJobState;
using CjState = Plugin.Automation.SecsGem.Jobs.SecsGemControlJobState;

namespace Plugin.Automation.SecsGem.Tests.Jobs;

public sealed class JobHandlerTests
{
    private readonly EventAggregator _bus = new();
    private readonly RecordingPublisher _reports = new();
    private readonly SecsGemSessionState _session = new();
    private readonly SecsGemJobManager _jobs;
    private readonly S16ProcessingManagementStreamHandler _s16;
    private readonly S14ControlJobStreamHandler _s14;
    /// <summary>
    /// Only Send increments this, so the first request carries system bytes 1 and every later one a
    /// new value.
    /// </summary>
    private uint _systemBytes;

    public JobHandlerTests()
    {
        // Set before any request; Job_changes_are_refused_outside_OnlineRemote shows that other
        // modes make the handlers refuse with code 12.
        _session.SetControlMode(GemControlMode.OnlineRemote);
        // The bus and recording publisher are passed in so tests can observe control-job state
        // events and CEIDs without a real host.
        _jobs = new SecsGemJobManager(new SecsGemJobStateStore(), _bus, _reports);
        _s16 = new S16ProcessingManagementStreamHandler(_jobs, _session);
        _s14 = new S14ControlJobStreamHandler(_jobs, _session);
    }

    [Fact]
    public async Task Created_process_jobs_are_listed_and_an_auto_start_control_job_runs_at_once()
    {
        var events = new List<SecsGemControlJobStateChangedEvent>();
        using var subscription = _bus.GetEvent<PubSubEvent<SecsGemControlJobStateChangedEvent>>().Subscribe(events.Add);
        var created = await Send(_s16, 16, 11, PjCreate("PJ1"));
        // An S16F12 reply echoes the job id as item 0 and the accept flag as item 1.
        Assert.Equal(("PJ1", true), (created.Items[0].GetString(), Flag(created.Items[1])));
        await Send(_s16, 16, 11, PjCreate("PJ2"));
        Assert.Equal(["PJ1 QUEUED", "PJ2 QUEUED"], await ListAsync());

        // ObjAck (0, 0) means acknowledge 0 and an empty error list, which Code reports as 0.
        Assert.Equal((0, 0u), ObjAck(await Send(_s14, 14, 9, CjCreate("CJ1", true, "PJ1", "PJ2"))));

        // With auto start, the control job is expected to move to Executing at once, with only its
        // first process job in WaitingForStart and the second left Queued.
        Assert.Equal(CjState.Executing, _jobs.FindControlJob("CJ1")!.State);
        Assert.Equal(PjState.WaitingForStart, _jobs.FindProcessJob("PJ1")!.State);
        Assert.Equal(PjState.Queued, _jobs.FindProcessJob("PJ2")!.State);
        Assert.Equal([("CJ1", CjState.Queued, CjState.Selected), ("CJ1", CjState.Selected, CjState.Executing)],
            events.Select(e => (e.ControlJobId, e.PreviousState, e.CurrentState)));
        // The publisher records CEIDs in publish order, so this pins both the values and their
        // sequence.
        Assert.Equal([5110u, 5110u, 5100u, 5100u], _reports.Ceids);
    }

    [Fact]
    public async Task A_control_job_moves_on_to_its_next_process_job_once_one_completes()
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));
        await Send(_s16, 16, 11, PjCreate("PJ2"));
        await Send(_s14, 14, 9, CjCreate("CJ1", true, "PJ1", "PJ2"));
        await CommandAsync("START");

        // Completion is reported on the manager directly, not through a stream handler.
        await _jobs.NotifyProcessingCompletedAsync("PJ1", default);

        // PJ2 is only released once PJ1 completes, and CJ1 stays Executing because one of its jobs
        // is still open.
        Assert.Equal(["PJ1 PROCESS_COMPLETE", "PJ2 WAITING_FOR_START"], await ListAsync());
        Assert.Equal(CjState.Executing, _jobs.FindControlJob("CJ1")!.State);
    }

    [Theory]
    [InlineData("count", "", 8u)]
    [InlineData("blankId", "", 7u)]
    [InlineData("mf", "PJ1", 7u)]
    [InlineData("slot0", "PJ1", 8u)]
    [InlineData("method3", "PJ1", 8u)]
    [InlineData("blankRecipe", "PJ1", 7u)]
    [InlineData("duplicate", "pj1", 11u)]
    public async Task S16F11_refusals_carry_their_codes(string fault, string echoed, uint code)
    {
        if (fault == "duplicate")
            await Send(_s16, 16, 11, PjCreate("PJ1"));
        var body = fault switch
        {
            "count" => SecsItem.List(PjCreate("PJ1").Items.Take(5)),
            "blankId" => PjCreate(" "),
            "mf" => PjCreate("PJ1", mf: SecsItem.U1(12)),
            "slot0" => PjCreate("PJ1", material: SecsItem.List(SecsItem.List(SecsItem.Ascii("C1"), SecsItem.List(SecsItem.U1(0))))),
            "method3" => PjCreate("PJ1", recipe: SecsItem.List(SecsItem.U1(3), SecsItem.Ascii("R1"), SecsItem.List())),
            "blankRecipe" => PjCreate("PJ1", recipe: SecsItem.List(SecsItem.U1(1), SecsItem.Ascii(" "), SecsItem.List())),
            _ => PjCreate("pj1"),
        };

        var reply = await Send(_s16, 16, 11, body);

        Assert.Equal((echoed, false, code), (reply.Items[0].GetString(), Flag(reply.Items[1]), Code(reply.Items[2])));
        // Only the duplicate case leaves a job behind, namely the PJ1 created before the refused
        // request.
        Assert.Equal(fault == "duplicate" ? 1 : 0, _jobs.GetProcessJobs().Count);
    }

    [Fact]
    public async Task S16F5_unknown_command_is_refused_with_code_7()
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));

        // A refused command must also leave the job's state untouched.
        Assert.Equal((false, 7u), Ack(await Send(_s16, 16, 5, PjCommand("PJ1", "PAUSE"))));
        Assert.Equal(PjState.Queued, _jobs.FindProcessJob("PJ1")!.State);
    }

    [Fact]
    public async Task S16F17_names_each_state_a_job_walks_through()
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));
        // The lower-case "start" is expected to be accepted like "START".
        Func<Task>[] steps =
        [
            () => _jobs.ExecuteProcessJobCommandAsync("PJ1", SecsGemProcessJobTrigger.Setup, default),
            () => _jobs.ExecuteProcessJobCommandAsync("PJ1", SecsGemProcessJobTrigger.SetupCompleted, default),
            () => CommandAsync("start"),
            () => CommandAsync("STOP"),
            () => CommandAsync("ABORT"),
            () => _jobs.NotifyProcessingCompletedAsync("PJ1", default),
        ];
        // The listing taken before any step supplies QUEUED. Only PJ1 exists, so each ListAsync
        // adds exactly one name.
        var names = new List<string>(await ListAsync());
        foreach (var step in steps)
        {
            await step();
            names.AddRange(await ListAsync());
        }

        // Each entry reads "PJ1 STATE", and [4..] strips the "PJ1 " prefix, so "PJ1 SETTING_UP"
        // becomes "SETTING_UP".
        Assert.Equal(["QUEUED", "SETTING_UP", "WAITING_FOR_START", "PROCESSING", "STOPPING", "ABORTING", "PROCESS_COMPLETE"],
            names.Select(n => n[4..]));
    }

    [Fact]
    public async Task Job_changes_are_refused_outside_OnlineRemote()
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));
        _session.SetControlMode(GemControlMode.OnlineLocal);

        var created = await Send(_s16, 16, 11, PjCreate("PJ2"));
        // Even a well-formed create is refused with code 12, and the reply echoes an empty id.
        Assert.Equal(("", false, 12u), (created.Items[0].GetString(), Flag(created.Items[1]), Code(created.Items[2])));
        Assert.Equal((false, 12u), Ack(await Send(_s16, 16, 5, PjCommand("PJ1", "START"))));
        // CJ1 does not exist yet. Expecting 12 rather than another code means the control-mode
        // check is expected to come first.
        Assert.Equal((false, 12u), Ack(await Send(_s16, 16, 27, CjCommand("CJ1", 1))));
        var cj = await Send(_s14, 14, 9, CjCreate("CJ1", true, "PJ1"));
        Assert.Equal(("", 1, 12u), (cj.Items[0].GetString(), ObjAck(cj).Ack, ObjAck(cj).Code));
        Assert.Equal(["PJ1 QUEUED"], await ListAsync());
        Assert.Empty(_jobs.GetControlJobs());
    }

    [Theory]
    [InlineData("body", 8u)]
    [InlineData("objtype", 7u)]
    [InlineData("attribute", 8u)]
    [InlineData("ctrlspec", 7u)]
    [InlineData("noPj", 7u)]
    [InlineData("unknownPj", 3u)]
    [InlineData("duplicate", 11u)]
    public async Task S14F9_refusals_carry_their_codes(string fault, uint code)
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));
        if (fault == "duplicate")
            await Send(_s14, 14, 9, CjCreate("CJ1", false, "PJ1"));
        var body = fault switch
        {
            "body" => SecsItem.List(SecsItem.Ascii("EQ:CJ1"), SecsItem.Ascii("ControlJob")),
            "objtype" => CjBody("ProcessJob", Spec("PJ1")),
            "attribute" => CjBody("ControlJob", Spec("PJ1"), SecsItem.Ascii("STARTMETHOD")),
            "ctrlspec" => CjBody("ControlJob", Attr("PROCESSINGCTRLSPEC", SecsItem.Ascii("PJ1"))),
            "noPj" => CjBody("ControlJob", Spec()),
            "unknownPj" => CjCreate("CJ1", false, "PJ1", "PJ9"),
            _ => CjCreate("cj1", false, "PJ1"),
        };

        var reply = await Send(_s14, 14, 9, body);

        // The reply is expected to echo the sent object id, "EQ:CJ1", except when the body is too
        // short to carry one.
        Assert.Equal(fault == "body" ? "" : body.Items[0].GetString(), reply.Items[0].GetString());
        Assert.Equal((1, code), ObjAck(reply));
        Assert.Equal(fault == "duplicate" ? 1 : 0, _jobs.GetControlJobs().Count);
    }

    [Theory]
    [InlineData(4u, true)]
    [InlineData(2u, false)]
    public async Task S16F27_code_4_cancels_and_2_is_refused(uint command, bool cancels)
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));
        await Send(_s14, 14, 9, CjCreate("CJ1", false, "PJ1"));

        var ack = Ack(await Send(_s16, 16, 27, CjCommand("CJ1", command)));

        // Only command 4 is accepted here, and it ends both jobs; command 2 is refused with 7 and
        // changes nothing.
        Assert.Equal(cancels ? (true, 0u) : (false, 7u), ack);
        Assert.Equal(cancels ? CjState.Completed : CjState.Queued, _jobs.FindControlJob("CJ1")!.State);
        Assert.Equal(cancels ? PjState.ProcessComplete : PjState.Queued, _jobs.FindProcessJob("PJ1")!.State);
    }

    [Theory]
    [InlineData(6u, PjState.Stopping)]
    [InlineData(7u, PjState.Aborting)]
    public async Task Stop_and_abort_cascade_to_the_process_jobs_and_cancel_a_queued_one(uint command, PjState first)
    {
        await Send(_s16, 16, 11, PjCreate("PJ1"));
        await Send(_s16, 16, 11, PjCreate("PJ2"));
        await Send(_s14, 14, 9, CjCreate("CJ1", false, "PJ1", "PJ2"));
        // This starts CJ1: its first process job reaches WaitingForStart, so the following stop or
        // abort hits a live job.
        Assert.Equal((true, 0u), Ack(await Send(_s16, 16, 27, CjCommand("CJ1", 1))));
        Assert.Equal(PjState.WaitingForStart, _jobs.FindProcessJob("PJ1")!.State);

        Assert.Equal((true, 0u), Ack(await Send(_s16, 16, 27, CjCommand("CJ1", command))));

        Assert.Equal(CjState.Completed, _jobs.FindControlJob("CJ1")!.State);
        Assert.Equal(first, _jobs.FindProcessJob("PJ1")!.State);
        // PJ2 never started, so the cascade is expected to take it straight to ProcessComplete.
        Assert.Equal(PjState.ProcessComplete, _jobs.FindProcessJob("PJ2")!.State);
    }

    [Fact]
    public async Task A_new_manager_restores_the_saved_jobs_and_drops_blank_ids()
    {
        var dir = Directory.CreateTempSubdirectory("secsgem-jobs-").FullName;
        try
        {
            // Each call builds a new store on the same directory, so the two managers share no
            // store object.
            SecsGemJobStateStore Store() => new(new JsonFileStore(), new StoragePathService(dir));
            var first = new SecsGemJobManager(Store());
            await first.CreateProcessJobAsync(new SecsGemProcessJob
            {
                ProcessJobId = "PJ1", RecipeId = "R1", Materials = [new() { CarrierId = "C1", SlotNumbers = [1, 2] }],
            }, default);
            await first.CreateControlJobAsync(new SecsGemControlJob
            {
                ControlJobId = "CJ1", ProcessJobIds = ["PJ1"], StartMethod = SecsGemControlJobStartMethod.Auto,
            }, default);
            var saved = Store().Load();
            // Blank ids are written straight into the saved state, past the manager, so that
            // restore has to filter them out.
            saved.ProcessJobs.Add(new SecsGemProcessJob { ProcessJobId = " " });
            saved.ControlJobs.Add(new SecsGemControlJob { ControlJobId = "" });
            Store().Save(saved);

            var restored = new SecsGemJobManager(Store());

            var pj = Assert.Single(restored.GetProcessJobs());
            // PJ1 is expected back in WaitingForStart, the state the auto-start control job left
            // it in before saving.
            Assert.Equal(("PJ1", PjState.WaitingForStart, "R1", "C1"), (pj.ProcessJobId, pj.State, pj.RecipeId, pj.Materials[0].CarrierId));
            Assert.Equal([1, 2], pj.Materials[0].SlotNumbers);
            var cj = Assert.Single(restored.GetControlJobs());
            Assert.Equal(("CJ1", CjState.Executing, "PJ1"), (cj.ControlJobId, cj.State, cj.ProcessJobIds.Single()));
            await restored.ExecuteProcessJobCommandAsync("PJ1", SecsGemProcessJobTrigger.Start, default);
            await restored.NotifyProcessingCompletedAsync("PJ1", default);
            // CJ1 lists only PJ1, so completing PJ1 after the restore must also complete CJ1; this
            // shows the link between the two jobs survived.
            Assert.Equal(CjState.Completed, restored.FindControlJob("CJ1")!.State);
        }
        finally
        {
            // Recursive delete in finally removes the saved files even when an assertion fails.
            Directory.Delete(dir, true);
        }
    }

    private async Task<SecsItem> Send(ISecsStreamHandler handler, byte stream, byte function, SecsItem body)
    {
        // Every request gets device id 1, the wait bit and fresh system bytes. The reply must echo
        // the stream and system bytes, use function + 1 and clear the wait bit.
        var system = ++_systemBytes;
        var reply = await handler.HandleAsync(new HsmsFrame(SecsHeader.Data(1, stream, function, true, system), body), default);
        Assert.Equal((stream, (byte)(function + 1), false, system), (reply.Header.Stream, reply.Header.Function, reply.Header.WaitBit, reply.Header.SystemBytes));
        // The null-forgiving operator assumes every reply carries a body.
        return reply.Body!;
    }

    private async Task<string[]> ListAsync()
        => [.. (await Send(_s16, 16, 17, SecsItem.List())).Items.Select(i => i.Items[0].GetString() + " " + i.Items[1].GetString())];

    private async Task CommandAsync(string command)
        => Assert.Equal((true, 0u), Ack(await Send(_s16, 16, 5, PjCommand("PJ1", command))));

    private static SecsItem PjCreate(string id, SecsItem? mf = null, SecsItem? material = null, SecsItem? recipe = null)
        => SecsItem.List(
            SecsItem.U4(1),
            SecsItem.Ascii(id),
            mf ?? SecsItem.U1(13),
            material ?? SecsItem.List(SecsItem.List(SecsItem.Ascii("C1"), SecsItem.List(SecsItem.U1(1)))),
            recipe ?? SecsItem.List(SecsItem.U1(1), SecsItem.Ascii("R1"), SecsItem.List()),
            SecsItem.Boolean(false));

    private static SecsItem PjCommand(string id, string command)
        => SecsItem.List(SecsItem.List(SecsItem.U4(1), SecsItem.Ascii(id)), SecsItem.List(SecsItem.Ascii(command), SecsItem.List()));

    private static SecsItem CjCommand(string id, uint command)
        => SecsItem.List(SecsItem.Ascii(id), SecsItem.U4(command), SecsItem.List());

    private static SecsItem CjCreate(string id, bool autoStart, params string[] processJobs)
        => SecsItem.List(SecsItem.Ascii("EQ:" + id), SecsItem.Ascii("ControlJob"),
            SecsItem.List(Spec(processJobs), Attr("STARTMETHOD", SecsItem.Boolean(autoStart))));

    private static SecsItem CjBody(string type, params SecsItem[] attributes)
        => SecsItem.List(SecsItem.Ascii("EQ:CJ1"), SecsItem.Ascii(type), SecsItem.List(attributes));

    private static SecsItem Spec(params string[] ids) => Attr("PROCESSINGCTRLSPEC", SecsItem.List(ids.Select(SecsItem.Ascii)));

    private static SecsItem Attr(string id, SecsItem data) => SecsItem.List(SecsItem.Ascii(id), data);

    /// <summary>
    /// The cast unboxes a bool, so the item must be a BOOLEAN.
    /// </summary>
    private static bool Flag(SecsItem item) => (bool)item.GetValues()[0];

    /// <summary>
    /// The code is the first value of the first error entry, or 0 when the error list is empty. The
    /// double cast unboxes the ulong that GetValues gives for unsigned items, so a signed item
    /// would throw.
    /// </summary>
    private static uint Code(SecsItem errors) => errors.Items.Count == 0 ? 0 : (uint)(ulong)errors.Items[0].Items[0].GetValues()[0];

    private static (bool Accepted, uint Code) Ack(SecsItem reply) => (Flag(reply.Items[0]), Code(reply.Items[1]));

    /// <summary>
    /// reply.Items[2] holds the acknowledge and the error list. Unboxing to byte works only for a
    /// Binary item, because GetValues widens U1 to ulong.
    /// </summary>
    private static (int Ack, uint Code) ObjAck(SecsItem reply) => ((byte)reply.Items[2].Items[0].GetValues()[0], Code(reply.Items[2].Items[1]));

    /// <summary>
    /// Stands in for event reporting, keeping each CEID in call order and completing at once.
    /// </summary>
    private sealed class RecordingPublisher : ISecsGemEventReportPublisher
    {
        public List<uint> Ceids { get; } = [];

        public Task PublishAsync(uint ceid, CancellationToken ct = default)
        {
            Ceids.Add(ceid);
            return Task.CompletedTask;
        }
    }
}
