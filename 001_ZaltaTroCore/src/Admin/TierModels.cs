// Pure data models for tier CRUD.

using System.Collections.Generic;

namespace ZaltaTro.Core.Admin;

/// <summary>One layer of a tier's permission red line (server's ``PermissionLayerOut``).</summary>
public record PermissionLayer(
    string Id,
    string Label,
    bool ViewBit,
    bool ControlBit,
    bool ShareBit,
    bool ManageUsersBit,
    bool AdminBit,
    bool IsBuiltin);

/// <summary>One row of the ``GET /tiers`` response — server's ``TierOut``.</summary>
public record TierSummary(
    int Id,
    string Name,
    string Description,
    bool IsBuiltin,
    IReadOnlyList<string> Pages,
    bool DeviceControl,
    bool CanShare,
    bool CanAdmin,
    bool IsSuperadmin,
    int? CreatedBy,
    string CreatedAt,
    IReadOnlyList<PermissionLayer> Layers);

/// <summary>Body of ``POST /tiers`` and ``PUT /tiers/{id}`` — server's ``TierCreate`` /
/// ``TierUpdate``. Both endpoints accept the same shape, so a single record covers them.</summary>
public record TierWrite(
    string Name,
    string Description,
    IReadOnlyList<string> Pages,
    bool DeviceControl,
    bool CanShare,
    bool CanAdmin,
    IReadOnlyList<PermissionLayer>? Layers);
