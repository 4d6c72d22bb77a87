using Nokia.CareSuite.Framework;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.ServiceToolFramework.ApplicationOperatingModeManagement
{
    /// <summary>
    /// Created, started and registered by the loader in StartServices.
    /// </summary>
    public sealed class ApplicationOperatingModeManager : ServiceBase
    {
        public ApplicationOperatingModeManager(ApplicationCore applicationCore)
        {
        }
    }
}
