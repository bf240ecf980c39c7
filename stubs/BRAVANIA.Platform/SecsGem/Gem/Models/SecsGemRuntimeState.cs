// Stand-in for the SECS/GEM library's GEM runtime state holder; not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Models;

/// <summary>What the equipment last reported: process, loaded program, carrier and material tracking.</summary>
public sealed class SecsGemRuntimeState
{
    private readonly object _sync = new();

    public GemProcessState ProcessState { get; private set; } = GemProcessState.Idle;
    public string LoadedProcessProgramId { get; private set; } = string.Empty;
    public DateTime? ProcessStartedTime { get; private set; }
    public string LastAbortReason { get; private set; } = string.Empty;

    public string LoadPortId { get; private set; } = string.Empty;
    public string CarrierId { get; private set; } = string.Empty;
    public string CarrierSlotMap { get; private set; } = string.Empty;
    public string LastCarrierAction { get; private set; } = string.Empty;
    public string CarrierActionState { get; private set; } = string.Empty;
    public DateTime? LastCarrierActionTime { get; private set; }
    public string LoadPortState { get; private set; } = string.Empty;
    public string CarrierState { get; private set; } = string.Empty;

    public string MaterialId { get; private set; } = string.Empty;
    public string MaterialLocation { get; private set; } = string.Empty;
    public string MaterialState { get; private set; } = string.Empty;
    public string LastMaterialTrackingSource { get; private set; } = string.Empty;
    public DateTime? LastMaterialTrackingTime { get; private set; }

    public void SetLoadedProcessProgram(string processProgramId)
    {
        lock (_sync) LoadedProcessProgramId = processProgramId ?? string.Empty;
    }

    public void SetProcessState(GemProcessState state)
    {
        lock (_sync) ProcessState = state;
    }

    public void MarkProcessStarted(DateTime time)
    {
        lock (_sync)
        {
            ProcessState = GemProcessState.Executing;
            ProcessStartedTime = time;
            LastAbortReason = string.Empty;
        }
    }

    public void MarkProcessCompleted(DateTime time)
    {
        lock (_sync)
        {
            ProcessState = GemProcessState.Complete;
        }
    }

    public void MarkProcessAborted(string reason, DateTime time)
    {
        lock (_sync)
        {
            ProcessState = GemProcessState.Aborted;
            LastAbortReason = reason ?? string.Empty;
        }
    }

    /// <summary>Records a carrier read or state change; the action state tells whether the read succeeded.</summary>
    public void SetCarrierInfo(string loadPortId, string carrierId, string slotMap, bool readSucceeded, DateTime time, string carrierAction, string loadPortState, string carrierState)
    {
        lock (_sync)
        {
            LoadPortId = loadPortId ?? string.Empty;
            CarrierId = carrierId ?? string.Empty;
            CarrierSlotMap = slotMap ?? string.Empty;
            LastCarrierAction = carrierAction ?? string.Empty;
            CarrierActionState = readSucceeded ? "Succeeded" : "Failed";
            LastCarrierActionTime = time;
            LoadPortState = loadPortState ?? string.Empty;
            CarrierState = carrierState ?? string.Empty;
        }
    }

    public void ClearCarrierInfo()
    {
        lock (_sync)
        {
            LoadPortId = CarrierId = CarrierSlotMap = LastCarrierAction = CarrierActionState = LoadPortState = CarrierState = string.Empty;
            LastCarrierActionTime = null;
        }
    }

    public void SetMaterialTracking(string materialId, string location, string state, string carrierId, string slotMap, string trackingSource, DateTime time)
    {
        lock (_sync)
        {
            MaterialId = materialId ?? string.Empty;
            MaterialLocation = location ?? string.Empty;
            MaterialState = state ?? string.Empty;
            LastMaterialTrackingSource = trackingSource ?? string.Empty;
            LastMaterialTrackingTime = time;
        }
    }
}
