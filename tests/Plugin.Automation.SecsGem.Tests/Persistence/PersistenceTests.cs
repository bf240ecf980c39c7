/*
 * Tests how GEM host state and the message spool persist into a temporary settings folder that
 * defines only event 5000 and alarm 4001. The host-state tests put a stub handler inside
 * SecsGemHostDynamicStatePersistenceHandler. The stub echoes a reply with a chosen ack byte, and
 * the tests check whether a snapshot file is written and what it holds. The spool tests build
 * SecsGemPersistentSpoolService over SecsGemSpoolQueueStore and read the file back, telling
 * entries apart by their system bytes.
 */
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Gem.Services;
using BRAVANIA.SecsGem.Secs2;
using Plugin.Automation.SecsGem.Persistence;
using Plugin.Automation.SecsGem.Tests.Services;

namespace Plugin.Automation.SecsGem.Tests.Persistence;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// These two definitions decide which event and alarm ids the capture test expects to survive.
    /// </summary>
    private readonly SettingsFolder _folder = new(new SecsGemOptions
    {
        EventDefinitions = [new() { CeId = 5000 }],
        AlarmDefinitions = [new() { AlId = 4001 }]
    });

    /// <summary>
    /// xUnit disposes the class after each test, so every test gets its own folder.
    /// </summary>
    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A primary on device 0 with the wait bit set and an empty list body.
    /// </summary>
    private static HsmsFrame Primary(byte stream, byte function, uint systemBytes = 1)
        => new(SecsHeader.Data(0, stream, function, true, systemBytes), SecsItem.List());

    /// <summary>
    /// S2F33, S2F35, S2F37 and S5F3 with ack 0 are saved. S2F37 with ack 1 is refused, so nothing
    /// is written. S2F15 with ack 0 is not one of the saved messages.
    /// </summary>
    [Theory]
    [InlineData(2, 33, 0, true)]
    [InlineData(2, 35, 0, true)]
    [InlineData(2, 37, 0, true)]
    [InlineData(5, 3, 0, true)]
    [InlineData(2, 37, 1, false)]
    [InlineData(2, 15, 0, false)]
    public async Task HostState_IsSavedOnlyAfterAnAcceptedChange(byte stream, byte function, byte ack, bool saved)
    {
        var store = new SecsGemHostDynamicStateStore(_folder.Store, _folder.Paths);
        var handler = new SecsGemHostDynamicStatePersistenceHandler(new AckHandler(ack), new SecsGemHostDynamicState(), _folder.Service(), store);

        await handler.HandleAsync(Primary(stream, function), CancellationToken.None);

        // The snapshot file exists only if the handler chose to save.
        Assert.Equal(saved, File.Exists(store.SnapshotFilePath));
    }

    [Fact]
    public async Task Capture_KeepsOnlyDefinedEventsAndAlarms()
    {
        var state = new SecsGemHostDynamicState();
        // Report 6001 is not in the folder's options; event 5999 and alarm 4999 are not defined
        // either.
        state.DefineReport(6001, [2001]);
        state.LinkEvent(5000, [6001]);
        state.LinkEvent(5999, [6001]);
        state.SetEventEnabled([5000, 5999], false);
        state.SetAlarmEnabled([4001, 4999], false);
        var store = new SecsGemHostDynamicStateStore(_folder.Store, _folder.Paths);

        await new SecsGemHostDynamicStatePersistenceHandler(new AckHandler(0), state, _folder.Service(), store)
            .HandleAsync(Primary(5, 3), CancellationToken.None);

        var snapshot = store.Load();
        // The report is kept even though it is not defined, so only event and alarm ids are
        // filtered against the definitions.
        Assert.Equal(6001u, Assert.Single(snapshot.Reports).RptId);
        Assert.Equal([5000u], snapshot.EventLinks.Keys);
        Assert.Equal([5000u], snapshot.EventEnabled.Keys);
        Assert.Equal([4001u], snapshot.AlarmEnabled.Keys);
    }

    /// <summary>
    /// The system bytes are also the U4 body, so each spooled entry can be identified by
    /// SystemBytes.
    /// </summary>
    private static SecsMessage S6F11(uint systemBytes) => SecsMessage.Create(0, 6, 11, true, systemBytes, SecsItem.U4(systemBytes));

    [Fact]
    public void Restore_TrimsToMaxSpoolMessagesAndRewritesTheFile()
    {
        var store = new SecsGemSpoolQueueStore(_folder.Store, _folder.Paths);
        // Writes five entries, with system bytes 1 to 5, straight to the file before any spool
        // service exists.
        store.Save(new SecsGemSpoolQueueSnapshot
        {
            Entries = [.. Enumerable.Range(1, 5).Select(i => SecsGemSpooledMessageRecord.FromMessage(S6F11((uint)i), DateTime.Now, "down"))]
        });

        // The constructor alone loads the file. With a limit of 3, entries 1 and 2 are dropped,
        // the head becomes 3 and the file is rewritten as 3, 4, 5.
        var spool = new SecsGemPersistentSpoolService(new SecsGemSpoolService(), store, () => new SecsGemOptions { MaxSpoolMessages = 3 });

        Assert.Equal(3, spool.Count);
        Assert.Equal(3u, spool.Peek()!.Message.SystemBytes);
        Assert.Equal([3u, 4u, 5u], store.Load().Entries.Select(e => e.SystemBytes));
    }

    [Fact]
    public void Enqueue_PastMaxSpoolMessages_KeepsOnlyTheNewestInTheFile()
    {
        var store = new SecsGemSpoolQueueStore(_folder.Store, _folder.Paths);
        // Default options here; the limit of 3 is passed to each TryEnqueue instead.
        var spool = new SecsGemPersistentSpoolService(new SecsGemSpoolService(), store, () => new SecsGemOptions());
        for (var i = 1u; i <= 4; i++)
            spool.TryEnqueue(S6F11(i), "down", 3);

        // The fourth enqueue pushes out message 1, and the file matches the in-memory queue.
        Assert.Equal([2u, 3u, 4u], store.Load().Entries.Select(e => e.SystemBytes));
    }

    [Fact]
    public void FilteredDequeue_RemovesTheMatchingRecord()
    {
        var store = new SecsGemSpoolQueueStore(_folder.Store, _folder.Paths);
        var spool = new SecsGemPersistentSpoolService(new SecsGemSpoolService(), store, () => new SecsGemOptions());
        spool.TryEnqueue(S6F11(1), "down", 10);
        // The middle entry is S5F1 with system bytes 2, so the filter below must skip the head.
        spool.TryEnqueue(SecsMessage.Create(0, 5, 1, true, 2, SecsItem.List()), "down", 10);
        spool.TryEnqueue(S6F11(3), "down", 10);

        // Dequeuing by stream 5, function 1 removes the middle record, not the head, and the file
        // drops it too.
        spool.TryDequeue(5, 1, out _);
        Assert.Equal([1u, 3u], store.Load().Entries.Select(e => e.SystemBytes));
    }

    /// <summary>
    /// Echoes the device id, stream and system bytes, with function + 1 and no wait bit, and a body
    /// that is the single ack byte.
    /// </summary>
    private sealed class AckHandler(byte ack) : ISecsGemMessageHandler
    {
        public Task<HsmsFrame?> HandleAsync(HsmsFrame request, CancellationToken cancellationToken)
        {
            var h = request.Header;
            return Task.FromResult<HsmsFrame?>(new(SecsHeader.Data(h.DeviceId, h.Stream, (byte)(h.Function + 1), false, h.SystemBytes), SecsItem.Binary(ack)));
        }
    }
}
