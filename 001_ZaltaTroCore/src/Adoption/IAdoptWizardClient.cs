/*
 * Submits one adoption wizard request and returns its result.
 */
namespace ZaltaTro.Core.Adoption;

public interface IAdoptWizardClient
{
    Task<AdoptWizardResult> AdoptAsync(AdoptWizardRequest request);
}
