/*
 * Builds the application core plug-in and owns the framework services it exposes. The constructor
 * creates one instance of each service, Initialize registers each of them with the base class's
 * ServiceManager under a fixed key type, and Dispose stops them again. Nothing is started here:
 * the loader later fetches these services by the same key types and starts them. Initialize must
 * run before any lookup, and during disposal the device manager is stopped on its own before the
 * remaining services.
 */
using System;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.DeviceSupportAccess;
using Nokia.CareSuite.Framework;
using Nokia.CareSuite.Framework.Diagnostics;
using Nokia.CareSuite.Framework.StatusNotificationManagement;
using Nokia.CareSuite.ServiceToolFramework.ActionReportLogging;
using Nokia.CareSuite.ServiceToolFramework.FeatureConfiguration;
using Nokia.CareSuite.ServiceToolFramework.ProductInfo;
using Nokia.CareSuite.ServiceToolFramework.Properties;
using Nokia.CareSuite.ServiceToolFramework.SupportedDevices;
using Nokia.RD.PlugIn.Attributes;

namespace Nokia.CareSuite.ServiceToolFramework
{
    /// <summary>
    /// The plug-in host creates this automatically as a non-visual plug-in that may start itself,
    /// using the constructor tagged with PlugInConstructor.
    /// </summary>
    [PlugIn(Name = "Nokia Care Suite Service Tool Application Core", CreationMode = PlugInCreationMode.Automatic, VisualStyle = PlugInVisualStyle.NotVisual, Description = "Provides core functionality for Nokia Care Suite PlugIns", CanAutoStart = true)]
    public sealed class ServiceToolApplicationCore : ApplicationCore
    {
        [PlugInConstructor]
        public ServiceToolApplicationCore()
        {
            // Only construction happens here; none of these instances is reachable through
            // ServiceManager until Initialize has registered it.
            this.deviceSupportAccessorProvider = new DeviceSupportAccessorProvider();

            // The device manager and the feature activation policy are the two services that
            // receive a reference to this core.
            this.deviceManager = new DeviceManager(this);

            this.actionReportLogManager = new ActionReportLogManager();

            this.statusNotificationManager = new StatusNotificationManager();

            this.productInformationProvider = new ProductInformationProviderService();

            this.supportedDevicesService = new SupportedDevicesService();

            this.featureActivationPolicy = new FeatureActivationPolicyService(this);

            this.featureSwitchingService = new FeatureSwitchingService();
        }

        public override void Dispose()
        {
            // Dispose(true) selects the managed cleanup path below.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Initialize must be called before the ApplicationCore can be used.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                // Base initialization must complete before ServiceManager is used for the
                // registrations that follow.
                base.Initialize();

                // Each service is registered under the key type that later GetService calls must
                // use. The device manager and the feature activation policy are keyed by their
                // interfaces, so lookups must ask for IDeviceManager and IFeatureActivationPolicy,
                // not the concrete classes.
                this.ServiceManager.AddService<DeviceSupportAccessorProvider>(this.deviceSupportAccessorProvider);
                this.ServiceManager.AddService<IDeviceManager>(this.deviceManager);
                this.ServiceManager.AddService<ActionReportLogManager>(this.actionReportLogManager);
                this.ServiceManager.AddService<StatusNotificationManager>(this.statusNotificationManager);
                this.ServiceManager.AddService<ProductInformationProviderService>(this.productInformationProvider);
                this.ServiceManager.AddService<SupportedDevicesService>(this.supportedDevicesService);
                this.ServiceManager.AddService<IFeatureActivationPolicy>(this.featureActivationPolicy);
                this.ServiceManager.AddService<FeatureSwitchingService>(this.featureSwitchingService);

            }
            catch (Exception ex)
            {
                // Any failure, whether from the base class or from a registration, surfaces as one
                // InitializationException with the original exception as its inner exception.
                throw new InitializationException(Resources.ServiceToolCore_InitialisationException, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Called with false, nothing is released, because all cleanup below goes through
            // managed services.
            if (!disposing)
            {
                return;
            }

            CareSuiteTracer<ServiceToolApplicationCore>.WriteInformation("Disposing.");

            // When ServiceManager is null, the services are left untouched.
            if (this.ServiceManager != null)
            {
                if (this.deviceManager != null)
                {
                    // The device manager is stopped explicitly, before StopServices is called for
                    // the registered services.
                    this.deviceManager.StopService();
                }
                this.ServiceManager.StopServices();
            }
        }

        private readonly ActionReportLogManager actionReportLogManager;
        private readonly StatusNotificationManager statusNotificationManager;
        private readonly ProductInformationProviderService productInformationProvider;
        private readonly SupportedDevicesService supportedDevicesService;

        private readonly IDeviceManager deviceManager;

        private readonly DeviceSupportAccessorProvider deviceSupportAccessorProvider;
        private readonly IFeatureActivationPolicy featureActivationPolicy;
        private readonly FeatureSwitchingService featureSwitchingService;
    }
}
