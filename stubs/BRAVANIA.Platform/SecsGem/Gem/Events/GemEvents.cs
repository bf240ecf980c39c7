// Stand-in for the SECS/GEM library's GEM bus events; not part of the plug-in.
using BRAVANIA.Core.Events;
using BRAVANIA.SecsGem.Gem.Models;

namespace BRAVANIA.SecsGem.Gem.Events;

/// <summary>The equipment-level process state, with the program and a reason text.</summary>
public sealed class ProcessStateChangedEvent(GemProcessState state, string processProgramId, string reason) : BRAVANIAEventBase
{
    public GemProcessState State { get; } = state;
    public string ProcessProgramId { get; } = processProgramId ?? string.Empty;
    public string Reason { get; } = reason ?? string.Empty;
}

/// <summary>A carrier read or carrier/load-port state change; IsCleared when the carrier left.</summary>
public sealed class CarrierStateChangedEvent(
    string loadPortId,
    string carrierId,
    string slotMap,
    bool readSucceeded,
    string carrierState,
    string loadPortState,
    bool isCleared = false) : BRAVANIAEventBase
{
    public string LoadPortId { get; } = loadPortId ?? string.Empty;
    public string CarrierId { get; } = carrierId ?? string.Empty;
    public string SlotMap { get; } = slotMap ?? string.Empty;
    public bool ReadSucceeded { get; } = readSucceeded;
    public string CarrierState { get; } = carrierState ?? string.Empty;
    public string LoadPortState { get; } = loadPortState ?? string.Empty;
    public bool IsCleared { get; } = isCleared;
}

/// <summary>A material tracking change (where a wafer or substrate is and its state).</summary>
public sealed class MaterialStateChangedEvent(
    string materialId,
    string location,
    string state,
    string carrierId,
    string slotMap,
    string trackingSource) : BRAVANIAEventBase
{
    public string MaterialId { get; } = materialId ?? string.Empty;
    public string Location { get; } = location ?? string.Empty;
    public string State { get; } = state ?? string.Empty;
    public string CarrierId { get; } = carrierId ?? string.Empty;
    public string SlotMap { get; } = slotMap ?? string.Empty;
    public string TrackingSource { get; } = trackingSource ?? string.Empty;
}
