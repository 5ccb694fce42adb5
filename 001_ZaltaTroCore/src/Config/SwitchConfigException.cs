using System;

namespace ZaltaTro.Core.Config;

/// <summary>
/// 服务层异常，携带要返回的 HTTP 状态码 + 消息。
/// </summary>
public class SwitchConfigException : Exception
{
    /// <summary>对应的 HTTP 状态码。</summary>
    public int StatusCode { get; }

    /// <summary>异常构造。</summary>
    /// <param name="statusCode">对应的 HTTP 状态码。</param>
    /// <param name="message">异常消息。</param>
    public SwitchConfigException(int statusCode, string message) : base(message)
    {
        // The status code is held beside the message so callers can return it as the HTTP response
        // status.
        StatusCode = statusCode;
    }
}
