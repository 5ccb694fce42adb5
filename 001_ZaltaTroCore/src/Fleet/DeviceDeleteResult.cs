namespace ZaltaTro.Core.Fleet;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Data.Sqlite;
using Velopack;
using ZaltaTro.Core.Licensing;

// ══════════════════════════════════════════════════
// Device delete result
// ══════════════════════════════════════════════════

public record DeviceDeleteResult(int DeviceId, string Name);
