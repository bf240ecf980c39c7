// Stand-in for the SECS/GEM library's trace request (S2F23); not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Abstractions;

public sealed record SecsGemTraceRequest(
    uint TraceId,
    TimeSpan Period,
    uint TotalSamples,
    uint ReportGroupSize,
    IReadOnlyList<uint> StatusSvids);
