// Stand-in for the SECS/GEM library's spool contract; not part of the plug-in.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.SecsGem.Secs2;

namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsGemSpoolService
{
    int Count { get; }
    bool IsSpoolable(SecsMessage message);
    bool TryEnqueue(SecsMessage message, string reason, int maxMessages);
    SecsGemSpooledMessage? Peek();
    SecsGemSpooledMessage? Peek(byte stream, byte function);
    bool TryDequeue([MaybeNullWhen(false)] out SecsGemSpooledMessage message);
    bool TryDequeue(byte stream, byte function, [MaybeNullWhen(false)] out SecsGemSpooledMessage message);
    int Clear();
    int Clear(byte stream, byte function);
}
