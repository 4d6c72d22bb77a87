using Nokia.CareSuite.Framework.Diagnostics;

namespace Nokia.CareSuite.ServiceToolFramework
{
    /// <summary>
    /// The service tool's exception service; the loader starts and registers it first and hands
    /// it to the ActionReportLogManager, which reports its failures to it.
    /// </summary>
    public sealed class ServiceToolExceptionService : ExceptionService
    {
    }
}
