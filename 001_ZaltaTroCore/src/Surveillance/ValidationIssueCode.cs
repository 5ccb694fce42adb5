/*
 * MalformedIp is pinned to 0 and the other codes follow in declared order, so reordering shifts
 * their numbers.
 */
namespace ZaltaTro.Core.Surveillance;

/// <summary>Keys <c>ValidationResult.Message</c> lookup in App.</summary>
public enum ValidationIssueCode
{
    MalformedIp = 0,
    NetworkOrBroadcastAddress,
    DuplicateInBatch,
    CollidesWithKnownDevice,
    TransientConflictInBatch,
    EqualsLocalHostIp,
    EqualsGatewayIp,
    MaskNotContiguous,
    GatewayNotInSubnet,
}
