/*
 * Checks how SecsGemProcessJobExecutionBridge turns a started process job into calls on the Semi
 * entry. Each test starts a bridge over chosen mappers and a Semi entry, then moves job PJ1
 * through Setup and Start on the job manager. It waits for that job's execution through
 * WaitForExecutionAsync. It then checks what the mapper received, which Semi entry calls were
 * recorded, the job's final state and whether a recovery hold is pending.
 */
using System.Collections.Concurrent;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.SecsGem.Secs2;
using Plugin.Automation.SecsGem.Jobs;
using Plugin.Automation.SecsGem.Services;
using Prism.Events;
using static Plugin.Automation.SecsGem.Tests.PluginHarness;

namespace Plugin.Automation.SecsGem.Tests.Jobs;

public sealed class ProcessJobExecutionBridgeTests
{
    private readonly EventAggregator _bus = new();
    private readonly SecsGemJobManager _jobs;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own bus and job manager
    /// and no job state leaks between tests.
    /// </summary>
    public ProcessJobExecutionBridgeTests() => _jobs = new SecsGemJobManager(new SecsGemJobStateStore(), _bus);

    [Fact]
    public async Task A_started_job_is_mapped_with_its_carrier_slots_recipe_and_parameters()
    {
        var mapper = new StandInPjMapper();
        using var bridge = StartBridge(new StandInSemiEntry(), mapper);

        await StartJobAsync();
        // The wait is bounded by HsmsTestHost.Timeout, so a bridge that never finishes the job
        // fails the test instead of hanging it.
        await bridge.WaitForExecutionAsync("PJ1").WaitAsync(HsmsTestHost.Timeout);

        var request = Assert.Single(mapper.Requests);
        // The job's parameter is named Temp but is read back as temp, so this holds only if the
        // mapped parameters can be found under that lower-case name.
        Assert.Equal(("PJ1", "C1", "R1", "80"), (request.ProcessJobId, request.CarrierId, request.RecipeId, request.RecipeParameters["temp"]));
        Assert.Equal([1, 2], request.SlotNumbers);
    }

    [Theory]
    [InlineData("noMapper", false)]
    [InlineData("twoMappers", false)]
    [InlineData("changedId", false)]
    [InlineData("mapRejected", false)]
    [InlineData("recovery", true)]
    public async Task Refusals_take_the_abort_path_and_a_recovery_code_holds_the_job(string refusal, bool held)
    {
        var semi = new StandInSemiEntry();
        IPjMapper[] mappers = refusal switch
        {
            "noMapper" => [new StandInPjMapper(_ => false)],
            "twoMappers" => [new StandInPjMapper(), new StandInPjMapper()],
            "changedId" => [new Mapper(r => new PjMapResult(true, new SemiJob(r.ProcessJobId.ToLowerInvariant())))],
            "mapRejected" => [new Mapper(_ => new PjMapResult(false, null, "PJ_RECIPE_UNKNOWN"))],
            _ => [new Mapper(_ => new PjMapResult(false, null, "EQ_RECOVERY_REQUIRED"))],
        };
        using var bridge = StartBridge(semi, mappers);

        await StartJobAsync();
        await bridge.WaitForExecutionAsync("PJ1").WaitAsync(HsmsTestHost.Timeout);

        // No refusal reaches the Semi entry. Only the recovery code leaves PJ1 in Processing with
        // a pending hold; the other refusals end it in ProcessComplete.
        Assert.Empty(semi.Calls);
        Assert.Equal(held ? SecsGemProcessJobState.Processing : SecsGemProcessJobState.ProcessComplete, _jobs.FindProcessJob("PJ1")!.State);
        Assert.Equal(held, bridge.IsRecoveryPending("PJ1"));
    }

    [Theory]
    [InlineData("STOP", "stop:PJ1")]
    [InlineData("ABORT", "abort:PJ1")]
    public async Task A_host_control_reaches_the_Semi_entry_and_Aborted_completes_the_job(string command, string call)
    {
        // HeldSemiEntry keeps RunAsync pending, so the host command arrives while the job is still
        // running.
        var semi = new HeldSemiEntry();
        using var bridge = StartBridge(semi, new StandInPjMapper());
        var s16 = new S16ProcessingManagementStreamHandler(_jobs);
        await StartJobAsync();
        // Polling until the run call is recorded keeps the host command from arriving before the
        // bridge has handed the job to the Semi entry.
        await UntilAsync(() => semi.Calls.Contains("run:PJ1"));

        // The first list holds a U4 and the job id; the second holds the command name and an empty
        // list.
        var body = SecsItem.List(SecsItem.List(SecsItem.U4(1), SecsItem.Ascii("PJ1")), SecsItem.List(SecsItem.Ascii(command), SecsItem.List()));
        // The header is device 1, stream 16, function 5, wait bit set and system bytes 1.
        var reply = await s16.HandleAsync(new HsmsFrame(SecsHeader.Data(1, 16, 5, true, 1), body), default);
        // The first value of the reply's first item must be true, which the test reads as the
        // command being accepted.
        Assert.True((bool)reply.Body!.Items[0].GetValues()[0]);
        // The job must reach ProcessComplete while RunAsync is still pending, so the Aborted
        // result from stop or abort alone completes it.
        await UntilAsync(() => _jobs.FindProcessJob("PJ1")!.State == SecsGemProcessJobState.ProcessComplete);
        // The run is released only after that check, so execution can end and the call list below
        // can no longer grow.
        semi.Run.SetResult(new SemiJobResult(true, SemiJobStatus.Complete));
        await bridge.WaitForExecutionAsync("PJ1").WaitAsync(HsmsTestHost.Timeout);

        // Exactly two calls, in this order: the run, then the stop or abort that matches the
        // command.
        Assert.Equal(["run:PJ1", call], semi.Calls);
        Assert.False(bridge.IsRecoveryPending("PJ1"));
    }

    private SecsGemProcessJobExecutionBridge StartBridge(ISemiEntry semi, params IPjMapper[] mappers)
    {
        var bridge = new SecsGemProcessJobExecutionBridge(_jobs, mappers, semi, _bus);
        bridge.Start();
        return bridge;
    }

    private async Task StartJobAsync()
    {
        // One material with carrier C1 and slots 1 and 2, and one parameter Temp=80, are the
        // values the first test expects in the mapper request.
        await _jobs.CreateProcessJobAsync(new SecsGemProcessJob
        {
            ProcessJobId = "PJ1",
            RecipeId = "R1",
            Materials = [new() { CarrierId = "C1", SlotNumbers = [1, 2] }],
            RecipeParameters = [new() { Name = "Temp", Value = "80" }],
        }, default);
        // The Setup result is not checked; only Start must be accepted.
        await _jobs.ExecuteProcessJobCommandAsync("PJ1", SecsGemProcessJobTrigger.Setup, default);
        Assert.True((await _jobs.ExecuteProcessJobCommandAsync("PJ1", SecsGemProcessJobTrigger.Start, default)).Accepted);
    }

    private sealed class HeldSemiEntry : ISemiEntry
    {
        private readonly ConcurrentQueue<string> _calls = new();

        /// <summary>
        /// RunContinuationsAsynchronously stops SetResult from running the bridge's continuation
        /// inline on the test thread.
        /// </summary>
        public TaskCompletionSource<SemiJobResult> Run { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Each read copies the queue into a new list, so assertions see a fixed snapshot.
        /// </summary>
        public IReadOnlyList<string> Calls => [.. _calls];

        /// <summary>
        /// The call is recorded first, then Run.Task is returned; it stays incomplete until the
        /// test sets it.
        /// </summary>
        public Task<SemiJobResult> RunAsync(SemiJob job, CancellationToken ct = default) => Record("run:" + job.ProcessJobId, Run.Task);

        /// <summary>
        /// Stop and abort both answer at once with a successful Aborted result.
        /// </summary>
        public Task<SemiJobResult> StopAsync(string processJobId, string commandId, string correlationId, CancellationToken ct = default)
            => Record("stop:" + processJobId, Task.FromResult(new SemiJobResult(true, SemiJobStatus.Aborted)));

        public Task<SemiJobResult> AbortAsync(string processJobId, string commandId, string correlationId, CancellationToken ct = default)
            => Record("abort:" + processJobId, Task.FromResult(new SemiJobResult(true, SemiJobStatus.Aborted)));

        private Task<SemiJobResult> Record(string call, Task<SemiJobResult> result)
        {
            _calls.Enqueue(call);
            return result;
        }
    }

    /// <summary>
    /// Accepts every request and returns the delegate's result as an already completed task, so
    /// each test sets the mapping outcome exactly.
    /// </summary>
    private sealed class Mapper(Func<PjRequest, PjMapResult> map) : IPjMapper
    {
        public bool CanMap(PjRequest request) => true;

        public Task<PjMapResult> MapAsync(PjRequest request, CancellationToken ct = default) => Task.FromResult(map(request));
    }
}
