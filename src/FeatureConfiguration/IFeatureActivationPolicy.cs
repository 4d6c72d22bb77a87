using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.ServiceToolFramework.FeatureConfiguration
{
    /// <summary>
    /// The feature activation policy, registered and started through this interface.
    /// </summary>
    public interface IFeatureActivationPolicy : IService
    {
    }
}
