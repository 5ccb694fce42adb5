using System;

namespace ZaltaTro.Core.Config;

/// <summary>
/// 服务层异常，携带要返回的 HTTP 状态码 + 消息。
/// </summary>
/// <param name="statusCode">对应的 HTTP 状态码。</param>
/// <param name="message">异常消息。</param>
public class ApConfigException(int statusCode, string message) : Exception(message)
{
    /// <summary>对应的 HTTP 状态码。</summary>
    public int StatusCode { get; } = statusCode;
}
