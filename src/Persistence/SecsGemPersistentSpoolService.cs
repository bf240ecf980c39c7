/*
 * Decorates an inner spool queue so that spooled messages survive restarts. It keeps a parallel
 * list of serializable records, the mirror, and writes that list to the spool queue store after
 * each change. Every mutation takes one lock, calls the inner queue first, and updates the mirror
 * and saves only when the inner call succeeds; Clear updates and saves unconditionally. Counts and
 * peeks go straight to the inner queue. On construction, saved records are re-enqueued into the
 * inner queue and only the accepted ones are mirrored.
 */
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemPersistentSpoolService:ISecsGemSpoolService
{
    private readonly object _sync=new();
    private readonly ISecsGemSpoolService _inner;
    private readonly SecsGemSpoolQueueStore _store;
    /// <summary>
    /// The mirror is kept oldest first and never longer than the inner queue; dequeue removes index
    /// 0, treating the first record as the message the inner queue hands out.
    /// </summary>
    private readonly List<SecsGemSpooledMessageRecord> _mirror=[];

    public SecsGemPersistentSpoolService(ISecsGemSpoolService inner,SecsGemSpoolQueueStore store,Func<SecsGemOptions> loadOptions)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(loadOptions);
        _inner=inner;
        _store=store;
        // Restore runs before the service is handed out, so no lock is needed yet.
        Restore(loadOptions);
    }

    public int Count=>_inner.Count;
    public bool IsSpoolable(SecsMessage message)=>_inner.IsSpoolable(message);

    public bool TryEnqueue(SecsMessage message,string reason,int maxMessages)
    {
        lock(_sync)
        {
            if(!_inner.TryEnqueue(message,reason,maxMessages)) return false;
            // The record stores the local wall-clock time of enqueueing along with the reason.
            _mirror.Add(SecsGemSpooledMessageRecord.FromMessage(message,DateTime.Now,reason));
            // If the inner queue accepted the message without growing, the oldest records are
            // dropped. For example, with a limit of 3 and 3 queued, a fourth enqueue leaves the
            // inner count at 3, so the mirror goes from 4 to 3 by removing index 0.
            TrimMirrorToInnerCount();
            Save();
            return true;
        }
    }

    public SecsGemSpooledMessage? Peek()=>_inner.Peek();
    public SecsGemSpooledMessage? Peek(byte stream,byte function)=>_inner.Peek(stream,function);

    public bool TryDequeue(out SecsGemSpooledMessage message)
    {
        lock(_sync)
        {
            if(!_inner.TryDequeue(out message)) return false;
            // The guard keeps a mirror that is already empty, for example after failed restores,
            // from throwing.
            if(_mirror.Count>0) _mirror.RemoveAt(0);
            Save();
            return true;
        }
    }

    public bool TryDequeue(byte stream,byte function,out SecsGemSpooledMessage message)
    {
        lock(_sync)
        {
            if(!_inner.TryDequeue(stream,function,out message)) return false;
            // The first record with a matching stream and function is removed, matching a
            // front-to-back search.
            var index=_mirror.FindIndex(record=>record.Stream==stream&&record.Function==function);
            if(index>=0) _mirror.RemoveAt(index);
            Save();
            return true;
        }
    }

    public int Clear()
    {
        lock(_sync)
        {
            var cleared=_inner.Clear();
            _mirror.Clear();
            Save();
            return cleared;
        }
    }

    public int Clear(byte stream,byte function)
    {
        lock(_sync)
        {
            var cleared=_inner.Clear(stream,function);
            // Every matching record goes, whatever count the inner queue reports.
            _mirror.RemoveAll(record=>record.Stream==stream&&record.Function==function);
            Save();
            return cleared;
        }
    }

    private void Restore(Func<SecsGemOptions> loadOptions)
    {
        var snapshot=_store.Load();
        // With nothing saved, the options are not even loaded and no file is written.
        if(snapshot.Entries.Count==0) return;
        // The current limit is applied on restore, so a smaller limit than before can cause
        // records to be rejected or trimmed.
        var maxMessages=loadOptions().MaxSpoolMessages;
        foreach(var record in snapshot.Entries)
        {
            SecsMessage restored;
            // Records that fail to decode, for example with bad Base64, are skipped instead of
            // aborting the whole restore.
            try { restored=record.ToMessage(); }
            catch(Exception ex) when(ex is FormatException or InvalidDataException or ArgumentException) { continue; }
            // Only records the inner queue accepts are mirrored, which keeps both lists the same
            // length.
            if(_inner.TryEnqueue(restored,record.Reason,maxMessages))
            {
                _mirror.Add(record);
                TrimMirrorToInnerCount();
            }
        }
        // The file is rewritten only when some records were dropped. For example, if 5 were saved
        // and 1 was corrupt, the mirror holds 4 and the cleaned list is saved.
        if(_mirror.Count!=snapshot.Entries.Count) Save();
    }

    /// <summary>
    /// Drops records from the front until the mirror is no longer than the inner queue.
    /// </summary>
    private void TrimMirrorToInnerCount()
    {
        while(_mirror.Count>_inner.Count) _mirror.RemoveAt(0);
    }

    private void Save()
    {
        // The mirror is copied into a new list before writing; I/O and access errors are
        // swallowed, so the queue keeps working in memory.
        try { _store.Save(new SecsGemSpoolQueueSnapshot{Entries=new(_mirror)}); }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
    }
}
