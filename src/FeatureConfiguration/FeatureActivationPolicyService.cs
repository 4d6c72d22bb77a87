/*
 * Feature activation policy service, found through IFeatureActivationPolicy; it keeps
 * ServiceBase's start and stop unchanged.
 */
using Nokia.CareSuite.Framework;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.ServiceToolFramework.FeatureConfiguration
{
    public sealed class FeatureActivationPolicyService : ServiceBase, IFeatureActivationPolicy
    {
        public FeatureActivationPolicyService(ApplicationCore applicationCore)
        {
        }
    }
}
