/*
 * Carries a NAS-derived site health pill tone together with its reason text.
 */
using ZaltaTro.Core.Sites;
namespace ZaltaTro.Core.Infra;

public readonly record struct NasSignal(SiteHealthPillTone Tone, string Reason);
