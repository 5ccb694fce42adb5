/*
 * Main or Sub encode of a live stream; default value is Main.
 */
namespace ZaltaTro.Core.Surveillance;

public enum LiveStreamKind
{
    Main,
    Sub,
}
