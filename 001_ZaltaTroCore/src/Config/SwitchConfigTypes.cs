namespace ZaltaTro.Core.Config;

/// <summary>
/// 交换机设备信息更新（<c>PATCH /api/config/switch</c> body）。8 字段。
/// 全部可选；null/缺失表示保留现值。
/// </summary>
public record SwitchConfigUpdate(
    string? Name = null,
    string? Ip = null,
    int? Port = null,
    string? Username = null,
    string? Password = null,
    string? InstallLocation = null,
    string? Notes = null,
    int? MgmtVlan = null);

/// <summary>
/// The stored switch record (<c>GET /api/devices/{deviceId}</c>), the read side of
/// <see cref="SwitchConfigUpdate"/>. The password is never returned.
/// </summary>
public record SwitchConfig(
    int Id,
    string? Name,
    string? Ip,
    int? Port,
    string? Username,
    string? InstallLocation,
    int? MgmtVlanId,
    string? Model,
    string? Vendor,
    string? BackupSrc,
    string? Scheme);

/// <summary>
/// 通用设备信息更新（<c>PATCH /api/config/device/{deviceId}</c> body，适用于
/// Computer / USB / AIU）。7 字段。
/// 全部可选；null/缺失表示保留现值。
/// </summary>
public record DeviceInfoUpdate(
    string? Name = null,
    string? Model = null,
    string? InstallLocation = null,
    string? RackLocation = null,
    string? ContactPerson = null,
    string? ContactPhone = null,
    string? Notes = null);

/// <summary>
/// 交换机系统 MIB 更新（<c>PUT /api/config/switch/sysinfo</c> body）。3 字段。
/// 全部可选。
/// </summary>
public record SysinfoUpdate(
    string? Hostname = null,
    string? Location = null,
    string? Contact = null);

/// <summary>
/// 交换机系统 MIB 写入结果。8 字段。
/// </summary>
/// <param name="Hostname">主机名。</param>
/// <param name="SysDescr">系统描述（sysDescr）。</param>
/// <param name="SysName">系统名称写入值（sysName）。</param>
/// <param name="Location">系统位置写入值（sysLocation）。</param>
/// <param name="Contact">系统联系人写入值（sysContact）。</param>
/// <param name="Status">SNMP SET 状态。</param>
/// <param name="MsgType">i18n 消息类型 key。</param>
/// <param name="Msg">可读的消息。</param>
public record SysinfoResult(
    string Hostname,
    string SysDescr,
    string SysName,
    string Location,
    string Contact,
    string Status,
    string MsgType,
    string Msg);

/// <summary>
/// 交换机 IP 配置结果。5 字段。
/// </summary>
/// <param name="Dhcp">交换机当前是否 DHCP；读取失败时为 null。</param>
/// <param name="StaticIp">netConfigStaticIp（点分十进制）。</param>
/// <param name="StaticMask">netConfigStaticMask（点分十进制）。</param>
/// <param name="AdminGw">netConfigAdminGw（点分十进制）。</param>
/// <param name="Error">读取失败时的错误消息；成功时为 null。</param>
public record IpConfigResult(
    bool? Dhcp,
    string? StaticIp,
    string? StaticMask,
    string? AdminGw,
    string? Error);
