namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>ControlJob start method.</summary>
public enum SecsGemControlJobStartMethod
{
    /// <summary>
    /// Explicit values are set because the numbers are exchanged with the host.
    /// </summary>
    Auto = 1,
    User = 0,
}
