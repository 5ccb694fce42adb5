namespace ZaltaTro.Core.Admin;

/// <summary>
/// A device together with its warranty/service contract details and the
/// computed warranty and service status.
/// </summary>
public record DeviceBinding(
	int Id, int DeviceId, string? DeviceName, string? DeviceIp,
	string? DeviceStatus, string? DeviceVendor, string? AlertEmail,
	string? WarrantyStart, string? WarrantyEnd, string? ServiceStart,
	string? ServiceEnd, string? ServicePlan, string? ContractNotes,
	int? NotifyDaysBefore, string WarrantyStatus, string ServiceStatus);

/// <summary>
/// Edit-contract fields; every field is optional.
/// </summary>
public record ContractUpdate(
	string? WarrantyStart = null, string? WarrantyEnd = null,
	string? ServiceStart = null, string? ServiceEnd = null,
	string? ServicePlan = null, string? ContractNotes = null,
	int? NotifyDaysBefore = null);

/// <summary>Error raised for a failed reseller request, with its HTTP status code.</summary>
public class ResellerException : Exception
{
	/// <summary>
	/// The status code is kept apart from the message so a caller can map the failure onto an HTTP
	/// response.
	/// </summary>
	public ResellerException(int statusCode, string message) : base(message)
	{
		StatusCode = statusCode;
	}

	/// <summary>
	/// Read-only and set only by the constructor, so the code stays fixed for the life of the
	/// exception.
	/// </summary>
	public int StatusCode { get; }
}

/// <summary>Outcome of bulk-binding one device.</summary>
public record BulkBindResult(int DeviceId, bool Success, string? ErrorMessage);
