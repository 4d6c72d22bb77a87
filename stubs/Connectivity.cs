// Stand-in for the host application's device connectivity: the device manager, a device with its
// connection and information, and the pipeline configuration. No phone is reached: the host (the
// example, the tests) connects and removes stand-in devices through ConnectDevice and RemoveDevice.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Nokia.CareSuite.DeviceSupportAccess;
using Nokia.CareSuite.Framework;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.Connectivity
{
    public interface IDevice
    {
        DeviceConnection Connection { get; }

        DeviceInformation Information { get; }
    }

    public interface IDeviceManager : IService
    {
        event EventHandler<DeviceEventArgs> DeviceIdentified;

        event EventHandler<DeviceEventArgs> DeviceInitialized;

        event EventHandler<DeviceEventArgs> DeviceRemoved;

        ReadOnlyCollection<IDevice> Devices { get; }

        DevicePipelineConfiguration DevicePipelineConfiguration { get; set; }

        DeviceSupportAccessorProvider DeviceSupportAccessorProvider { get; set; }
    }

    public sealed class DeviceManager : ServiceBase, IDeviceManager
    {
        private readonly List<IDevice> devices = new List<IDevice>();

        public DeviceManager(ApplicationCore applicationCore)
        {
        }

        public event EventHandler<DeviceEventArgs> DeviceIdentified;

        public event EventHandler<DeviceEventArgs> DeviceInitialized;

        public event EventHandler<DeviceEventArgs> DeviceRemoved;

        public ReadOnlyCollection<IDevice> Devices
        {
            get { return this.devices.AsReadOnly(); }
        }

        public DevicePipelineConfiguration DevicePipelineConfiguration { get; set; }

        public DeviceSupportAccessorProvider DeviceSupportAccessorProvider { get; set; }

        /// <summary>
        /// Without a default device support accessor it does not start when the pipeline
        /// configuration treats that as an error.
        /// </summary>
        public override void StartService()
        {
            if (this.DevicePipelineConfiguration.TreatNoDeviceSupportAccessorAsError && this.DevicePipelineConfiguration.DefaultDeviceSupportAccessor == null)
            {
                throw new InvalidOperationException("No device support accessor is loaded.");
            }

            base.StartService();
        }

        /// <summary>
        /// The device joins Devices, then it is reported identified and initialized.
        /// </summary>
        public void ConnectDevice(IDevice device)
        {
            this.devices.Add(device);
            Raise(this.DeviceIdentified, device);
            Raise(this.DeviceInitialized, device);
        }

        /// <summary>
        /// The device is reported removed, then it leaves Devices.
        /// </summary>
        public void RemoveDevice(IDevice device)
        {
            Raise(this.DeviceRemoved, device);
            this.devices.Remove(device);
        }

        private void Raise(EventHandler<DeviceEventArgs> handler, IDevice device)
        {
            if (handler != null)
            {
                handler(this, new DeviceEventArgs(device));
            }
        }
    }

    public sealed class Device : IDevice
    {
        public DeviceConnection Connection { get; set; }

        public DeviceInformation Information { get; set; }
    }

    public class DeviceConnection
    {
        public string Id { get; set; }
    }

    public sealed class OmsiOdmConnection : DeviceConnection
    {
    }

    public sealed class DeviceInformation
    {
        public string IMEI { get; set; }

        public string MEID { get; set; }

        public string ESN { get; set; }

        public string SerialNumber { get; set; }

        public string SoftwareVersion { get; set; }

        public string ModelName { get; set; }

        public string TypeDesignator { get; set; }

        public string PSN { get; set; }
    }

    public sealed class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(IDevice device)
        {
            this.Device = device;
        }

        public IDevice Device { get; private set; }
    }

    public sealed class DevicePipelineConfiguration
    {
        private readonly List<IDeviceSupportAccessor> deviceSupportAccessors = new List<IDeviceSupportAccessor>();

        public bool TreatNoDeviceSupportAccessorAsError { get; set; }

        public bool OnlySupportDevicesInSupportedDevicesList { get; set; }

        public IDeviceSupportAccessor DefaultDeviceSupportAccessor { get; set; }

        public ReadOnlyCollection<IDeviceSupportAccessor> DeviceSupportAccessors
        {
            get { return this.deviceSupportAccessors.AsReadOnly(); }
        }

        public void AddDeviceSupportAccessor(IDeviceSupportAccessor deviceSupportAccessor)
        {
            this.deviceSupportAccessors.Add(deviceSupportAccessor);
        }
    }

    public class DeviceConsumptionException : Exception
    {
        public DeviceConsumptionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
