/*
 * Declares a single import of a QrConfigPayload that returns no result.
 */
namespace ZaltaTro.Core.Config;

public interface IQrConfigImportClient
{
    Task ImportAsync(QrConfigPayload payload);
}
