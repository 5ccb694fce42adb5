namespace ZaltaTro.Core.Config;

/// <summary>Thrown when a VLAN/port RPC fails. Carries the HTTP status so the route handler can map it.</summary>
public class VlanConfigException : Exception
{
    /// <summary>
    /// The status code is fixed at construction and read-only afterwards, so handlers see the value
    /// set at the throw site.
    /// </summary>
    public VlanConfigException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    public int StatusCode { get; }
}
