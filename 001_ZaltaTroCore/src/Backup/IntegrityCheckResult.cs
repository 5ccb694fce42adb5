/*
 * Pass or fail outcome of a database check, with a human-readable detail message.
 */
namespace ZaltaTro.Core.Backup;

public record IntegrityCheckResult(
    bool Ok,
    string Detail)
{
    public static IntegrityCheckResult Pass(string detail) => new(true, detail);
    public static IntegrityCheckResult Fail(string detail) => new(false, detail);
}
