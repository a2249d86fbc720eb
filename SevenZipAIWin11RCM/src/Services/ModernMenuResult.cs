namespace SevenZipAIWin11RCM.Services;

/// <summary>注册结果。</summary>
public sealed record ModernMenuResult(bool Success, string Message, string? Detail = null);
