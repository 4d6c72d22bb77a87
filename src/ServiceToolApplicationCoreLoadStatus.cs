using Nokia.CareSuite.Framework.Diagnostics;
using Nokia.CareSuite.ServiceToolFramework.SupportedDevices;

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
