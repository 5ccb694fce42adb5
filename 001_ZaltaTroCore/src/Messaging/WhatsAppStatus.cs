namespace ZaltaTro.Core.Messaging;

/// <summary>
/// WhatsApp connection status from <c>GET /api/v1/whatsapp/status</c>: whether the integration is
/// configured, and the phone id, admin phone and webhook verify token it uses (null when unset).
/// </summary>
public record WhatsAppStatus(
    bool Configured,
    string? PhoneId,
    string? AdminPhone,
    string? VerifyToken);
