namespace ZaltaTro.Core.Infra;

// WLC's server routes live under /api/v1/wlc/controllers (not the shared /api/v1/{kind}/...
// prefix) and its poll response carries per-AP payload, so it stays outside IInfraDeviceClient.
public interface IWlcClient
{
    Task<IReadOnlyList<Wlc>> GetWlcAsync();
    Task AddWlcAsync(WlcCreate wlc);
    /// <summary>
    /// The poll result carries per-AP data.
    /// </summary>
    Task<WlcPollResult> PollAsync(int id);
    Task DeleteAsync(int id);
}
