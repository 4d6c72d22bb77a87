using Nokia.CareSuite.Framework.Diagnostics;
using Nokia.CareSuite.Framework.Model;
using Nokia.CareSuite.Framework.Platform;
using Nokia.CareSuite.ServiceToolFramework.ProductCompatibilityServings;
using Nokia.Diagnostics.ServiceToolAppInfoManager;
using Nokia.Diagnostics.SupportedDevices;
using Nokia.CareSuite.ServiceToolFramework.SupportedDevices;
using Nokia.CareSuite.Framework.PersistentData;

namespace Nokia.CareSuite.ServiceToolFramework
{
    /// <summary>
    /// ServiceToolApplicationCoreLoadStatus defines the status of the ServiceToolApplicationCore the startup procedure.
    /// </summary>
    public enum ServiceToolApplicationCoreLoadStatus
    {
        /// <summary>
        /// The load procedure is not started yet.
        /// </summary>
        NotStarted,

        /// <summary>
        /// The load procedure has been started.
        /// </summary>
        Started,

        /// <summary>
        /// The load procedure has failed.
        /// </summary>
        Failed
    }
}
