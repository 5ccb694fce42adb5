/*
 * Declares cancellable diagnostics: a bundle written to a destination path returning a string, or
 * a collected DiagnosticsSnapshot.
 */
namespace ZaltaTro.Core.Diagnostics;

public interface IDiagnosticsBundler
{
    Task<string> CreateBundleAsync(string destinationPath, CancellationToken ct = default);
    Task<DiagnosticsSnapshot> CollectAsync(CancellationToken ct = default);
}
