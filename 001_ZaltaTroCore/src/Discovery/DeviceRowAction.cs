/*
 * Lists per-row device actions; None is 0 and so the default.
 */
namespace ZaltaTro.Core.Discovery;

public enum DeviceRowAction
{
    None,
    Adopt,
    Register,
}
