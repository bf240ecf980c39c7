namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>E40 job 指令的提交结果，失败时携带 HCACK 错误码。</summary>
public sealed record SecsGemJobResult(bool Accepted, uint ErrorCode, string ErrorText)
{
    /// <summary>成功结果。</summary>
    public static SecsGemJobResult Success { get; } = new(true, 0, string.Empty);

    /// <summary>返回指定 HCACK 的失败结果。</summary>
    public static SecsGemJobResult Fail(uint errorCode, string errorText)
        => new(false, errorCode, errorText);
}
