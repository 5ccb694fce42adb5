/*
 * Declares one SLA summary read over a day window defaulting to 30.
 */
namespace ZaltaTro.Core.Billing;

public interface ISlaClient
{
    Task<SlaSummary?> GetSummaryAsync(int days = 30);
}
