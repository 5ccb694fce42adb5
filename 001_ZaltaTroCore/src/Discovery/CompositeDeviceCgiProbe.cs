namespace ZaltaTro.Core.Discovery;

public class CompositeDeviceCgiProbe : IDeviceCgiProbe
{
    private IDeviceCgiProbe opcodeProbe;
    private IDeviceCgiProbe funnameActionProbe;
    private IDeviceCgiProbe sirivisionProbe;
    private IDeviceCgiProbe? hydraFallbackProbe;
    private IDeviceCgiProbe? routerProbe;

    public CompositeDeviceCgiProbe(
        IDeviceCgiProbe opcodeProbe,
        IDeviceCgiProbe funnameActionProbe,
        IDeviceCgiProbe sirivisionProbe,
        IDeviceCgiProbe? hydraFallbackProbe = null,
        IDeviceCgiProbe? routerProbe = null)
    {
        this.opcodeProbe = opcodeProbe;
        this.funnameActionProbe = funnameActionProbe;
        this.sirivisionProbe = sirivisionProbe;
        this.hydraFallbackProbe = hydraFallbackProbe;
        this.routerProbe = routerProbe;
    }

    /// <summary>
    /// Probes run in order (opcode, funname/action, sirivision, router, hydra fallback) and the
    /// first non-null result wins. Optional probes that are null are skipped. The fallback's result
    /// is returned as is, even when null.
    /// </summary>
    public async Task<ProbedDevice?> ProbeAsync(string ip, string mac)
    {
        var opcode = await opcodeProbe.ProbeAsync(ip, mac);
        if (opcode is not null)
        {
            return opcode;
        }

        var funnameAction = await funnameActionProbe.ProbeAsync(ip, mac);
        if (funnameAction is not null)
        {
            return funnameAction;
        }

        var sirivision = await sirivisionProbe.ProbeAsync(ip, mac);
        if (sirivision is not null)
        {
            return sirivision;
        }

        if (routerProbe is not null)
        {
            var router = await routerProbe.ProbeAsync(ip, mac);
            if (router is not null)
            {
                return router;
            }
        }

        if (hydraFallbackProbe is not null)
        {
            return await hydraFallbackProbe.ProbeAsync(ip, mac);
        }

        return null;
    }
}
