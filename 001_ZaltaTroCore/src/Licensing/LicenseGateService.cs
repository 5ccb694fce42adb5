using System;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// The composed UI-facing entry point: read the stored token, verify it against the
/// pinned key, and turn the verdict into the gate's banner / enabled flags by applying
/// the unlicensed grace policy.
///
/// The store and verifier are injected (defaulting to the standard path / pinned key).
/// </summary>
public sealed class LicenseGateService
{
    private readonly ILicenseTokenStore _store;
    private readonly ILicenseVerifier _verifier;

    /// <summary>
    /// The grace policy means a missing token still enables managed features, with a banner.
    /// </summary>
    public LicenseGateService()
        : this(new LicenseTokenStore(), AldaTecLicenseKey.CreateVerifier(), UnlicensedPolicy.GraceAllowWithBanner)
    {
    }

    public LicenseGateService(ILicenseTokenStore store, ILicenseVerifier verifier, UnlicensedPolicy unlicensedPolicy)
    {
        // A null collaborator fails here, so Evaluate can call both collaborators without null
        // checks.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        UnlicensedPolicy = unlicensedPolicy;
    }

    /// <summary>The unlicensed-grace policy this gate applies.</summary>
    public UnlicensedPolicy UnlicensedPolicy { get; }

    /// <summary>The on-disk token path the gate reads.</summary>
    public string TokenFilePath => _store.FilePath;

    /// <summary>Reads the stored token and verifies it at <paramref name="now"/>.</summary>
    public LicenseGateDecision Evaluate(DateTimeOffset now)
    {
        var token = _store.TryReadToken();
        // The same now goes to both the verifier and the gate, so the expiry verdict and the
        // warning window are judged at one instant.
        var result = _verifier.Verify(token, now);
        return LicenseGate.Evaluate(result, UnlicensedPolicy, now);
    }

    /// <summary>Convenience overload using <see cref="DateTimeOffset.UtcNow"/>.</summary>
    public LicenseGateDecision EvaluateNow() => Evaluate(DateTimeOffset.UtcNow);
}
