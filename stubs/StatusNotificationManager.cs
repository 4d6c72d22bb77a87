// Stand-in for the host application's status notification manager: a plain service.
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.Framework.StatusNotificationManagement
{
    public sealed class StatusNotificationManager : ServiceBase
    {
    }
}
