using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Result of claiming queued collector commands for delivery.
/// Supported=false means the server does not expose the command-queue endpoint.
/// </summary>
public record ConfigCommandClaimResult(
    bool Supported,
    IReadOnlyList<PendingConfigCommand> Commands)
{
    /// <summary>
    /// Shared empty result for servers without the command-queue endpoint, so callers get an empty
    /// command list rather than null.
    /// </summary>
    public static ConfigCommandClaimResult Unsupported { get; } =
        new(false, Array.Empty<PendingConfigCommand>());
}
