/*
 * Immutable record carrying only the new password string; equality compares that value.
 */
namespace ZaltaTro.Core.Config;

public record ChangeDevicePasswordRequest(string NewPassword);
