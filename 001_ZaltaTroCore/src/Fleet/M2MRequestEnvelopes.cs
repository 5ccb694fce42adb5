namespace ZaltaTro.Core.Fleet;

/// <summary>
/// M2M 设备自报的固件升级请求。
/// </summary>
public record M2MFirmwareRequest(
    string DownloadUrl,
    string Md5,
    string Version,
    string? ConfUrl = null,
    string? Text = null,
    string? Describe = null);

/// <summary>
/// M2M 设备自报的 JDM 远程命令请求。
/// </summary>
public record M2MJdmRequest(
    string Url,
    string Md5,
    string? Cmd = null,
    object? Params = null);

/// <summary>
/// M2M 设备自报的受控重定向请求。
/// </summary>
public record M2MRedirectRequest(
    string Host,
    int Port,
    bool Permanent);
