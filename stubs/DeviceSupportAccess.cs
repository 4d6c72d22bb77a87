// Stand-in for the host's device-support plug-ins: the provider holds the accessors that a host
// loads; once started it holds one stand-in accessor, and the host may add more.
using System.Collections.Generic;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.DeviceSupportAccess
{
    public interface IDeviceSupportAccessor
    {
    }

    /// <summary>
    /// Stands for one loaded device-support plug-in.
    /// </summary>
    public sealed class DeviceSupportAccessor : IDeviceSupportAccessor
    {
    }

    public sealed class DeviceSupportAccessorProvider : ServiceBase
    {
        private readonly List<IDeviceSupportAccessor> deviceSupportAccessors = new List<IDeviceSupportAccessor>();

        public List<IDeviceSupportAccessor> DeviceSupportAccessors
        {
            get { return this.deviceSupportAccessors; }
        }

        public override void StartService()
        {
            this.deviceSupportAccessors.Add(new DeviceSupportAccessor());
            base.StartService();
        }
    }
}
