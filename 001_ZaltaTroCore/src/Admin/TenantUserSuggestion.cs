using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Autocomplete suggestion for a tenant user — just id + email.
/// Used by Device Sharing.
/// </summary>
public record TenantUserSuggestion(int Id, string Email);
