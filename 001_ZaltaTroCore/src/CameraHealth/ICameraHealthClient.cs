/*
 * Declares a single camera health read returning a non-nullable list of entries.
 */
namespace ZaltaTro.Core.CameraHealth;

public interface ICameraHealthClient
{
    Task<IReadOnlyList<CameraHealthEntry>> GetHealthAsync();
}
