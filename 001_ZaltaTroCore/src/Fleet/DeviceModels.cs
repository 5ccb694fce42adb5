namespace ZaltaTro.Core.Fleet;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Data.Sqlite;
using Velopack;
using ZaltaTro.Core.Licensing;

// ══════════════════════════════════════════════════
// Config version record
// ══════════════════════════════════════════════════

public record ConfigVersion(
    int Id,
    int DeviceId,
    int Version,
    string Source,
    string VersionLabel,
    string CreatedBy,
    bool IsActive,
    string CreatedAt);

// ══════════════════════════════════════════════════
// Rollback result
// ══════════════════════════════════════════════════

public record ConfigRollbackResult(
    int Version,          // Version that was rolled back TO
    string VersionLabel,  // Label of restored version
    bool PushSuccess,     // Whether the restore-push succeeded
    string PushDetail);   // Human-readable result
