/*
 * Plain records holding one camera's address and login, and its batch-apply outcome with XML
 * snapshots before and after.
 */
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

public record CameraCredentials(string DeviceIp, string Username, string Password);
public record CameraBatchApplyResult(
    string DeviceIp, bool Success, string Detail, XElement? Before, XElement? After);
