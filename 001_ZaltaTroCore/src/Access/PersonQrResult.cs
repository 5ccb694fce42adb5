/*
 * Carries the outcome of issuing a QR token for one person: the token, its expiry text and how
 * many hours it is valid.
 */
namespace ZaltaTro.Core.Access;

public record PersonQrResult(
    int PersonId,
    string QrToken,
    string ExpiresAt,
    int ValidHours);
