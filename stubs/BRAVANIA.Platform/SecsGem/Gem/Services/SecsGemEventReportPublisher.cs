// Stand-in for the SECS/GEM library's event report publisher; not part of the plug-in.
using BRAVANIA.SecsGem.Gem.Abstractions;

namespace BRAVANIA.SecsGem.Gem.Services;

/// <summary>Sends a CEID's S6F11, built from the reports the host linked to it.</summary>
public sealed class SecsGemEventReportPublisher : ISecsGemEventReportPublisher
{
    private readonly ISecsGemMessageSender _sender;

    public SecsGemEventReportPublisher(ISecsGemMessageSender sender) => _sender = sender;

    public Task PublishAsync(uint ceid, CancellationToken ct = default) => _sender.SendEventReportAsync(0, ceid, ct: ct);
}
