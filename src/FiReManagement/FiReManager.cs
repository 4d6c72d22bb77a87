using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.ServiceToolFramework.FiReManagement
{
    /// <summary>
    /// Firmware repository manager. Configuration is never null, so a proxy change can always be
    /// written to it.
    /// </summary>
    public sealed class FiReManager : ServiceBase
    {
        /// <summary>
        /// Starts with the default configuration.
        /// </summary>
        public FiReManager()
            : this(new FiReManagerConfiguration())
        {
        }

        public FiReManager(FiReManagerConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public FiReManagerConfiguration Configuration { get; private set; }
    }
}
