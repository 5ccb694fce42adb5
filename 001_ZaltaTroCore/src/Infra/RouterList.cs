/*
 * Holds routers with Total, Online and Offline counts passed in, not derived from Items.
 */
namespace ZaltaTro.Core.Infra;

public record RouterList(IReadOnlyList<Router> Items, int Total, int Online, int Offline);
