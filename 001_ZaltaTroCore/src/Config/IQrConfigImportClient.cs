/*
 * Contract for sending a parsed QR configuration payload for import.
 */
using System.Threading.Tasks;

namespace ZaltaTro.Core.Config;

public interface IQrConfigImportClient
{
    Task ImportAsync(QrConfigPayload payload);
}
