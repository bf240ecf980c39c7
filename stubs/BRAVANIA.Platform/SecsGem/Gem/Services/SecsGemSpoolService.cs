// Stand-in for the SECS/GEM library's in-memory spool; not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>FIFO of stream 5 and 6 primaries; at capacity the oldest entries are dropped.</summary>
public sealed class SecsGemSpoolService : ISecsGemSpoolService
{
    private readonly object _sync = new();
    private readonly List<SecsGemSpooledMessage> _queue = [];

    public int Count { get { lock (_sync) return _queue.Count; } }

    public bool IsSpoolable(SecsMessage message) => message.Stream is 5 or 6 && message.Function % 2 == 1;

    public bool TryEnqueue(SecsMessage message, string reason, int maxMessages)
    {
        if (!IsSpoolable(message) || maxMessages <= 0)
            return false;
        lock (_sync)
        {
            _queue.Add(new SecsGemSpooledMessage(message));
            if (_queue.Count > maxMessages)
                _queue.RemoveRange(0, _queue.Count - maxMessages);
            return true;
        }
    }

    public SecsGemSpooledMessage? Peek() { lock (_sync) return _queue.FirstOrDefault(); }

    public SecsGemSpooledMessage? Peek(byte stream, byte function) { lock (_sync) return _queue.Find(m => Matches(m, stream, function)); }

    public bool TryDequeue([MaybeNullWhen(false)] out SecsGemSpooledMessage message) => TryRemove(_ => true, out message);

    public bool TryDequeue(byte stream, byte function, [MaybeNullWhen(false)] out SecsGemSpooledMessage message)
        => TryRemove(m => Matches(m, stream, function), out message);

    public int Clear()
    {
        lock (_sync)
        {
            var count = _queue.Count;
            _queue.Clear();
            return count;
        }
    }

    public int Clear(byte stream, byte function) { lock (_sync) return _queue.RemoveAll(m => Matches(m, stream, function)); }

    private bool TryRemove(Predicate<SecsGemSpooledMessage> match, [MaybeNullWhen(false)] out SecsGemSpooledMessage message)
    {
        lock (_sync)
        {
            var index = _queue.FindIndex(match);
            message = index < 0 ? null : _queue[index];
            if (index >= 0)
                _queue.RemoveAt(index);
            return message is not null;
        }
    }

    private static bool Matches(SecsGemSpooledMessage entry, byte stream, byte function)
        => entry.Message.Stream == stream && entry.Message.Function == function;
}
