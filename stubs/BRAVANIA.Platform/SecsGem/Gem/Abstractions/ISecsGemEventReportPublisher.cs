// Stand-in for the SECS/GEM library's event report publisher contract; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface ISecsGemEventReportPublisher
{
    Task PublishAsync(uint ceid, CancellationToken ct = default);
}
