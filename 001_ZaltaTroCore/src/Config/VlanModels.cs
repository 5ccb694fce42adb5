using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// One VLAN's name, from the firewall's running Vlanmanager config.
/// Only <c>vlan.id</c> (the Vlan id) and <c>vlan.name</c> (the configured human
/// label) are surfaced by this client.
/// </summary>
public record Vlan(int VlanId, string Name);

/// <summary>Request body for adding a VLAN name mapping.</summary>
public record VlanCreate(int VlanId, string Name = "");

/// <summary>
/// One config version in the persisted configuration history.
/// </summary>
/// <param name="Id">Store id for this version.</param>
/// <param name="Version">Version counter.</param>
/// <param name="Source">How the change was made.</param>
/// <param name="VersionLabel">Human label naming the change; null when unlabelled.</param>
/// <param name="CreatedBy">Who/what made the change.</param>
/// <param name="IsActive">True for the currently-applied version.</param>
/// <param name="CreatedAt">Creation timestamp.</param>
/// <param name="Sections">The sections this change touched.</param>
public record ConfigVersionEntry(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] int? Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] int? Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")] string? Source,
    [property: System.Text.Json.Serialization.JsonPropertyName("version_label")] string? VersionLabel,
    [property: System.Text.Json.Serialization.JsonPropertyName("created_by")] string? CreatedBy,
    [property: System.Text.Json.Serialization.JsonPropertyName("is_active")] bool? IsActive,
    [property: System.Text.Json.Serialization.JsonPropertyName("created_at")] string? CreatedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("sections")] IReadOnlyList<string>? Sections);

/// <summary>
/// One section's failure during a rollback apply.
/// </summary>
/// <param name="Section">The section key (e.g. "unboundmanager").</param>
/// <param name="Error">The failure detail.</param>
public record RollbackSectionError(
    [property: System.Text.Json.Serialization.JsonPropertyName("section")] string? Section,
    [property: System.Text.Json.Serialization.JsonPropertyName("error")] string? Error);

/// <summary>The version a rollback restored, as named in the history store.</summary>
/// <param name="Id">Store id of the restored version.</param>
/// <param name="Version">The version counter restored.</param>
/// <param name="VersionLabel">Its human label, null when unlabelled.</param>
public record RolledBackToInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] int? Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] int? Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("version_label")] string? VersionLabel);

/// <summary>
/// Outcome of a rollback: the version restored, the sections applied and the
/// sections that failed.
/// </summary>
public record RollbackResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("success")] bool? Success,
    [property: System.Text.Json.Serialization.JsonPropertyName("rolled_back_to")] RolledBackToInfo? RolledBackTo,
    [property: System.Text.Json.Serialization.JsonPropertyName("applied")] IReadOnlyList<string>? Applied,
    [property: System.Text.Json.Serialization.JsonPropertyName("errors")] IReadOnlyList<RollbackSectionError>? Errors);
