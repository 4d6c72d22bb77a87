/*
 * Drives the start-up of the service tool's application core in stages that the caller invokes.
 * InitializeApplicationCore creates and initializes the core. StartServices starts the
 * pre-registered services and adds a few new ones in a fixed dependency order. StartDeviceManager
 * builds the device pipeline configuration from preferences and the provider's device support
 * accessors, and StartFiReManager configures, starts and registers a FiReManager. Every stage
 * works through the core's ServiceManager, so InitializeApplicationCore must succeed first. A
 * proxy change reported by the user credential manager is pushed into the registered FiReManager's
 * configuration.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Xml;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.DeviceSupportAccess;
using Nokia.CareSuite.Framework;
using Nokia.CareSuite.Framework.Preferences;
using Nokia.CareSuite.Framework.StatusNotificationManagement;
using Nokia.CareSuite.ServiceToolFramework.ActionReportLogging;
using Nokia.CareSuite.ServiceToolFramework.ApplicationOperatingModeManagement;
using Nokia.CareSuite.ServiceToolFramework.FeatureConfiguration;
using Nokia.CareSuite.ServiceToolFramework.FiReManagement;
using Nokia.CareSuite.ServiceToolFramework.ProductInfo;
using Nokia.CareSuite.ServiceToolFramework.Properties;
using Nokia.CareSuite.ServiceToolFramework.SupportedDevices;
using Nokia.CareSuite.ServiceToolFramework.UserCredentialManagement;

namespace Nokia.CareSuite.ServiceToolFramework
{
    /// <summary>
    /// The loader holds no services itself; every public method other than
    /// InitializeApplicationCore dereferences ApplicationCore, so InitializeApplicationCore must
    /// have succeeded first.
    /// </summary>
    public sealed class ServiceToolApplicationCoreLoader
    {
        public ServiceToolApplicationCoreLoader()
        {
            // The status moves to Started only in InitializeApplicationCore. It moves to Failed
            // there or when StartServices throws, and StartDeviceManager and StartFiReManager
            // never change it.
            this.ApplicationCoreLoadingStatus = ServiceToolApplicationCoreLoadStatus.NotStarted;
        }

        public ApplicationCore ApplicationCore { get; private set; }

        public ServiceToolApplicationCoreLoadStatus ApplicationCoreLoadingStatus { get; private set; }

        /// <summary>
        /// Optional hook that GetDevicePipelineConfiguration calls last, so whatever it sets
        /// overrides values taken from preferences or from the accessor list.
        /// </summary>
        public ConfigureDevicePipelineConfigurationDelegate ConfigureDevicePipelineConfigurationDelegate { get; set; }

        /// <summary>
        /// Handed to the core just before its Initialize runs, so it has to be set before
        /// InitializeApplicationCore is called.
        /// </summary>
        public ReadOnlyCollection<XmlDocument> DefaultPreferences { get; set; }

        public DevicePipelineConfiguration DevicePipelineConfiguration { get; set; }

        public ReadOnlyCollection<IDeviceSupportAccessor> DeviceSupportAccessors { get; set; }

        public void InitializeApplicationCore()
        {
            try
            {
                // A new core is created on each call, replacing any core held from an earlier
                // call.
                this.ApplicationCore = new ServiceToolApplicationCore();
                this.ApplicationCore.DefaultPreferences = this.DefaultPreferences;
                this.ApplicationCore.Initialize();
                // Reached only when Initialize returned without throwing.
                this.ApplicationCoreLoadingStatus = ServiceToolApplicationCoreLoadStatus.Started;
            }
            catch (InitializationException)
            {
                // An InitializationException from the core already carries its own message, so it
                // is rethrown unchanged after failure is recorded; any other exception is wrapped
                // below.
                this.ApplicationCoreLoadingStatus = ServiceToolApplicationCoreLoadStatus.Failed;
                throw;
            }
            catch (Exception ex)
            {
                this.ApplicationCoreLoadingStatus = ServiceToolApplicationCoreLoadStatus.Failed;
                throw new InitializationException(Resources.CoreLoader_CoreLoadingGeneralException, ex);
            }
        }

        public void StartDeviceManager()
        {
            try
            {
                // Both lookups use the key types registered by
                // ServiceToolApplicationCore.Initialize. The provider and the pipeline
                // configuration are assigned before StartService, so the manager already has them
                // when it starts.
                IDeviceManager deviceManager = this.ApplicationCore.ServiceManager.GetService<IDeviceManager>();
                DeviceSupportAccessorProvider deviceSupportAccessorProvider = this.ApplicationCore.ServiceManager.GetService<DeviceSupportAccessorProvider>();
                deviceManager.DeviceSupportAccessorProvider = deviceSupportAccessorProvider;
                deviceManager.DevicePipelineConfiguration = this.GetDevicePipelineConfiguration();
                deviceManager.StartService();
            }
            catch (Exception ex)
            {
                // Any failure, including a failed service or preference lookup inside
                // GetDevicePipelineConfiguration, is wrapped here without touching
                // ApplicationCoreLoadingStatus.
                throw new InitializationException(Resources.DeviceManagerInitException, ex);
            }
        }

        /// <summary>
        /// The FiReManager configuration comes from one of three sources. When a user credential is
        /// present, it supplies the server settings and the login. Otherwise the stored preferences
        /// supply the server settings, with an empty user name and password. If no repository URL
        /// preference exists, the parameterless FiReManager constructor is used. In every path, the
        /// manager is started before it is added to ServiceManager.
        /// </summary>
        public void StartFiReManager(string applicationName, IWebProxy proxy)
        {
            if (UserCredentialManager.CurrentUserCredential != null)
            {
                // Server settings and login come from the current credential, and the given proxy
                // is passed straight through.
                FiReManager fiReManager = new FiReManager(
                    new FiReManagerConfiguration()
                    {
                        RepositoryUrl = UserCredentialManager.CurrentUserCredential.ServerConfiguration.RepositoryUrl,
                        AuthenticationUrl = UserCredentialManager.CurrentUserCredential.ServerConfiguration.AuthenticationUrl,
                        ServerName = UserCredentialManager.CurrentUserCredential.ServerConfiguration.Name,
                        AuthenticationRequired = UserCredentialManager.CurrentUserCredential.ServerConfiguration.AuthenticationRequired,
                        AuthenticationMethod = UserCredentialManager.CurrentUserCredential.ServerConfiguration.AuthenticationMethod,
                        UserName = UserCredentialManager.CurrentUserCredential.Login,
                        Password = UserCredentialManager.CurrentUserCredential.Password,
                        ApplicationName = applicationName,
                        ApplicationVersion = "3.0",
                        ApplicationVendor = "Nokia",
                        Proxy = proxy
                    });

                fiReManager.StartService();
                this.ApplicationCore.ServiceManager.AddService<FiReManager>(fiReManager);
            }
            else
            {
                FiReManagerConfiguration configuration = new FiReManagerConfiguration();

                // Preferences are read only when no user is logged in.
                ApplicationPreferencesManager preferencesManager = this.ApplicationCore.ServiceManager.GetService<ApplicationPreferencesManager>();

                FiReManager fiReManager;

                // A null RepositoryUrl preference decides between the preference-based
                // configuration and the default FiReManager.
                Preference<string> repositoryUrlPref = preferencesManager.GetPreference<string>("ServerConfiguration/RepositoryUrl");

                // if we have a repository url we get the rest of the preferences
                if (repositoryUrlPref != null)
                {
                    configuration.RepositoryUrl = repositoryUrlPref.Value;
                    // The AuthenticationUrl, ServerName and AuthenticationMethod preferences are
                    // expected to exist whenever RepositoryUrl does, because their Preference
                    // objects are dereferenced without a null check.
                    configuration.AuthenticationUrl = preferencesManager.GetPreference<string>("ServerConfiguration/AuthenticationUrl").Value;
                    configuration.ServerName = preferencesManager.GetPreference<string>("ServerConfiguration/ServerName").Value;
                    // The stored text must name an AuthenticationMethod member, or Enum.Parse
                    // throws ArgumentException. AuthenticationRequired is derived from the parsed
                    // value: NonAuthenticating gives false, and any other method gives true.
                    configuration.AuthenticationMethod = (AuthenticationMethod)Enum.Parse(typeof(AuthenticationMethod), preferencesManager.GetPreference<string>("ServerConfiguration/AuthenticationMethod").Value);
                    configuration.AuthenticationRequired = configuration.AuthenticationMethod != AuthenticationMethod.NonAuthenticating;

                    // user name and password should not be taken from the configuration
                    configuration.UserName = string.Empty;
                    configuration.Password = string.Empty;

                    configuration.ApplicationName = applicationName;
                    configuration.ApplicationVersion = "3.0";
                    configuration.ApplicationVendor = "Nokia";
                    configuration.Proxy = proxy;

                    fiReManager = new FiReManager(configuration);
                }
                else // we start FiReManager with default settings
                {
                    // In this path, neither applicationName nor proxy is passed on to the manager.
                    fiReManager = new FiReManager();
                }

                // The manager is started before registration, so OnProxySettingsChanged can only
                // reach a manager that has already been started.
                fiReManager.StartService();
                this.ApplicationCore.ServiceManager.AddService<FiReManager>(fiReManager);
            }
        }

        /// <summary>
        /// Follows the same three-way flow as the overload that takes a proxy, except that neither
        /// configuration sets Proxy. A proxy can still arrive later through OnProxySettingsChanged
        /// once this manager is registered.
        /// </summary>
        public void StartFiReManager(string applicationName)
        {
            if (UserCredentialManager.CurrentUserCredential != null)
            {
                FiReManager fiReManager = new FiReManager(
                    new FiReManagerConfiguration()
                    {
                        RepositoryUrl = UserCredentialManager.CurrentUserCredential.ServerConfiguration.RepositoryUrl,
                        AuthenticationUrl = UserCredentialManager.CurrentUserCredential.ServerConfiguration.AuthenticationUrl,
                        ServerName = UserCredentialManager.CurrentUserCredential.ServerConfiguration.Name,
                        AuthenticationRequired = UserCredentialManager.CurrentUserCredential.ServerConfiguration.AuthenticationRequired,
                        AuthenticationMethod = UserCredentialManager.CurrentUserCredential.ServerConfiguration.AuthenticationMethod,
                        UserName = UserCredentialManager.CurrentUserCredential.Login,
                        Password = UserCredentialManager.CurrentUserCredential.Password,
                        ApplicationName = applicationName,
                        ApplicationVersion = "3.0",
                        ApplicationVendor = "Nokia"
                    });

                fiReManager.StartService();
                this.ApplicationCore.ServiceManager.AddService<FiReManager>(fiReManager);
            }
            else
            {
                FiReManagerConfiguration configuration = new FiReManagerConfiguration();

                ApplicationPreferencesManager preferencesManager = this.ApplicationCore.ServiceManager.GetService<ApplicationPreferencesManager>();

                FiReManager fiReManager;

                // A null preference again selects the default FiReManager below.
                Preference<string> repositoryUrlPref = preferencesManager.GetPreference<string>("ServerConfiguration/RepositoryUrl");

                // if we have a repository url we get the rest of the preferences
                if (repositoryUrlPref != null)
                {
                    configuration.RepositoryUrl = repositoryUrlPref.Value;
                    configuration.AuthenticationUrl = preferencesManager.GetPreference<string>("ServerConfiguration/AuthenticationUrl").Value;
                    configuration.ServerName = preferencesManager.GetPreference<string>("ServerConfiguration/ServerName").Value;
                    // The stored text must match an AuthenticationMethod member name; for example,
                    // NonAuthenticating leaves AuthenticationRequired false.
                    configuration.AuthenticationMethod = (AuthenticationMethod)Enum.Parse(typeof(AuthenticationMethod), preferencesManager.GetPreference<string>("ServerConfiguration/AuthenticationMethod").Value);
                    configuration.AuthenticationRequired = configuration.AuthenticationMethod != AuthenticationMethod.NonAuthenticating;

                    // user name and password should not be taken from the configuration
                    configuration.UserName = string.Empty;
                    configuration.Password = string.Empty;

                    configuration.ApplicationName = applicationName;
                    configuration.ApplicationVersion = "3.0";
                    configuration.ApplicationVendor = "Nokia";

                    fiReManager = new FiReManager(configuration);
                }
                else // we start FiReManager with default settings
                {
                    // The default constructor is used, with no application name applied from this
                    // method.
                    fiReManager = new FiReManager();
                }

                fiReManager.StartService();
                // Registered after starting, so the proxy handler and later lookups see a running
                // instance.
                this.ApplicationCore.ServiceManager.AddService<FiReManager>(fiReManager);
            }
        }

        public void StartServices()
        {
            try
            {
                // Start the services one by one in order to make 
                // them able to use each others at the startup time

                // Start the exception service first because the later 
                // services may need to use it the at startup (ex. LoadPreferences)
                this.StartExceptionService();

                // Start the ApplicationPreferenceManager because the later services 
                // may need to use it to read preferences at startup.
                this.StartApplicationPreferencesManager();

                // Start the ActionReportLogManager, because the later services
                // may need to use it to log actions at startup.
                this.StartActionReportLogManager();

                // Of the calls in this method, three create and register new services (the
                // exception service, the operating mode manager and the user credential manager).
                // The rest start services that the core already registered.
                this.StartApplicationOperatingModeManager();

                this.StartStatusNotificationManager();

                this.StartSupportedDevicesService();

                this.StartFeatureSwitchingService();

                this.StartProductInformationProviderService();

                this.StartDeviceSupportAccessorProvider();

                this.StartFeatureActivationPolicyService();

                // Started last; it is created here and attaches OnProxySettingsChanged before it
                // starts.
                this.StartUserCredentialManager();
            }
            catch (TimeoutException)
            {
                // A TimeoutException from any step is rethrown as it is, after failure is
                // recorded, so callers can tell it apart from the wrapped general failures below.
                this.ApplicationCoreLoadingStatus = ServiceToolApplicationCoreLoadStatus.Failed;
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including an InitializationException thrown by a step, is
                // wrapped again with the general core-loading message.
                this.ApplicationCoreLoadingStatus = ServiceToolApplicationCoreLoadStatus.Failed;
                throw new InitializationException(Resources.CoreLoader_CoreLoadingGeneralException, ex);
            }
        }

        /// <summary>
        /// Builds the configuration in layers: the two preferences first, then the provider's
        /// accessors, then the optional delegate, which runs last and can overwrite any of the
        /// earlier values.
        /// </summary>
        private DevicePipelineConfiguration GetDevicePipelineConfiguration()
        {
            DevicePipelineConfiguration devicePipelineConfiguration =
                new DevicePipelineConfiguration();

            devicePipelineConfiguration.TreatNoDeviceSupportAccessorAsError =
                this.GetTreatNoDeviceSupportAccessorAsErrorPreference();

            devicePipelineConfiguration.OnlySupportDevicesInSupportedDevicesList =
                this.GetOnlySupportDevicesInSupportedDevicesListPreference();

            DeviceSupportAccessorProvider deviceSupportAccessorProvider =
                this.ApplicationCore.ServiceManager.GetService<DeviceSupportAccessorProvider>();

            // Set the default device support accessor; with none loaded it stays null and the
            // device manager follows TreatNoDeviceSupportAccessorAsError.
            devicePipelineConfiguration.DefaultDeviceSupportAccessor =
                deviceSupportAccessorProvider.DeviceSupportAccessors.Count > 0 ? deviceSupportAccessorProvider.DeviceSupportAccessors[0] : null;

            // Add the plugIn loaded DeviceSupportAccessors to the pipelineConfiguration
            // for the compatibility setting purpose.
            foreach (IDeviceSupportAccessor deviceSupportAccessor in
                deviceSupportAccessorProvider.DeviceSupportAccessors)
            {
                // Every accessor is added, including the one chosen as default; the default is
                // simply the first entry in the provider's list.
                devicePipelineConfiguration.AddDeviceSupportAccessor(deviceSupportAccessor);
            }

            // Let the IDE call the custom method for setting the config.
            if (this.ConfigureDevicePipelineConfigurationDelegate != null)
            {
                // Runs on the fully built configuration, so its settings take precedence over
                // preferences and accessor defaults.
                this.ConfigureDevicePipelineConfigurationDelegate(devicePipelineConfiguration);
            }

            return devicePipelineConfiguration;
        }

        private bool GetOnlySupportDevicesInSupportedDevicesListPreference()
        {
            ApplicationPreferencesManager preferencesManager =
                this.ApplicationCore.ServiceManager.GetService<ApplicationPreferencesManager>();

            Preference<bool> onlySupportDevicesPreference =
                preferencesManager.GetPreference<bool>("DevicePipelinePreferences/OnlySupportDevicesInSupportedDevicesList");

            // A missing preference counts as false, so devices outside the supported list are
            // allowed unless the preference is stored as true.
            return onlySupportDevicesPreference != null && onlySupportDevicesPreference.Value;
        }

        private bool GetTreatNoDeviceSupportAccessorAsErrorPreference()
        {
            ApplicationPreferencesManager preferencesManager =
                this.ApplicationCore.ServiceManager.GetService<ApplicationPreferencesManager>();

            Preference<bool> treatNoDeviceSupportAccessorAsErrorPreference =
                preferencesManager.GetPreference<bool>("DevicePipelinePreferences/TreatNoDeviceSupportAccessorsAsError");

            // The default here is the opposite of the other preference: a missing preference
            // counts as true, so only a stored false turns the check off.
            return (treatNoDeviceSupportAccessorAsErrorPreference == null ||
                treatNoDeviceSupportAccessorAsErrorPreference.Value);
        }

        private void StartApplicationPreferencesManager()
        {
            ApplicationPreferencesManager preferencesManager =
                this.ApplicationCore.ServiceManager.GetService<ApplicationPreferencesManager>();

            // StartService is skipped when the manager is already Started, so calling
            // StartServices a second time does not restart it.
            if (preferencesManager.ServiceState != Framework.Service.ServiceState.Started)
            {
                preferencesManager.StartService();
            }
        }

        private void StartActionReportLogManager()
        {
            try
            {
                ActionReportLogManager actionReportLogManager = this.ApplicationCore.ServiceManager.
                    GetService<ActionReportLogManager>();

                // Its dependencies are assigned before StartService, which is why StartServices
                // starts the exception service and the preferences manager ahead of it.
                actionReportLogManager.PreferencesManager = this.ApplicationCore.ServiceManager.
                    GetService<ApplicationPreferencesManager>();

                actionReportLogManager.ExceptionService = this.ApplicationCore.ServiceManager.
                    GetService<ServiceToolExceptionService>();

                actionReportLogManager.DeviceManager = this.ApplicationCore.ServiceManager.
                    GetService<IDeviceManager>();

                actionReportLogManager.StartService();
            }
            catch (Exception ex)
            {
                // Any failure while fetching the dependencies or starting is reported with the
                // action-report-specific message; StartServices then wraps it again.
                throw new InitializationException(Resources.ActionReportLogInitException, ex);
            }
        }

        private void StartApplicationOperatingModeManager()
        {
            // Created here with a reference to the core, started, and only then added, so a lookup
            // never returns it in an unstarted state.
            ApplicationOperatingModeManager applicationOperatingModeManager = new ApplicationOperatingModeManager(this.ApplicationCore);
            applicationOperatingModeManager.StartService();
            this.ApplicationCore.ServiceManager.AddService<ApplicationOperatingModeManager>(applicationOperatingModeManager);
        }

        private void StartDeviceSupportAccessorProvider()
        {
            DeviceSupportAccessorProvider deviceSupportAccessorProvider =
                this.ApplicationCore.ServiceManager.GetService<DeviceSupportAccessorProvider>();

            // Started after the feature switching and product information services, following the
            // order in StartServices.
            deviceSupportAccessorProvider.StartService();
        }

        private void StartExceptionService()
        {
            // Created, started and registered first, so the services started after it can already
            // look it up through ServiceManager.
            ServiceToolExceptionService serviceToolExceptionService = new ServiceToolExceptionService();
            serviceToolExceptionService.StartService();
            this.ApplicationCore.ServiceManager.AddService<ServiceToolExceptionService>(serviceToolExceptionService);
        }

        private void StartFeatureActivationPolicyService()
        {
            IFeatureActivationPolicy featureActivationPolicy =
                this.ApplicationCore.ServiceManager.
                    GetService<IFeatureActivationPolicy>();

            // Looked up through the interface key, the same key
            // ServiceToolApplicationCore.Initialize registered it under.
            featureActivationPolicy.StartService();
        }

        private void StartFeatureSwitchingService()
        {
            FeatureSwitchingService featureSwitchingService =
                this.ApplicationCore.ServiceManager.
                    GetService<FeatureSwitchingService>();

            featureSwitchingService.StartService();
        }

        private void StartProductInformationProviderService()
        {
            ProductInformationProviderService productInfoProvider =
                this.ApplicationCore.ServiceManager.
                    GetService<ProductInformationProviderService>();

            // A failure here propagates to StartServices and is wrapped there.
            productInfoProvider.StartService();
        }

        private void StartSupportedDevicesService()
        {
            SupportedDevicesService supportedDevicesService =
                this.ApplicationCore.ServiceManager.
                    GetService<SupportedDevicesService>();

            // Started before the feature switching service, following the order in StartServices.
            supportedDevicesService.StartService();
        }

        private void StartUserCredentialManager()
        {
            // Created here rather than by the core. The handler is attached before StartService,
            // so any proxy change raised while it starts is already delivered.
            UserCredentialManager userCredentialManager = new UserCredentialManager();

            // subscribe for the proxy change event
            userCredentialManager.ProxySettingsChanged += this.OnProxySettingsChanged;
            
            userCredentialManager.StartService();
            this.ApplicationCore.ServiceManager.AddService<UserCredentialManager>(userCredentialManager);
        }

        private void OnProxySettingsChanged(object sender, EventArgs e)
        {
            // The event sender itself is taken as the new proxy. If the sender is not an
            // IWebProxy, webProxy is null and the FiReManager's proxy is cleared.
            IWebProxy webProxy = sender as IWebProxy;

            FiReManager fiReManager = this.ApplicationCore.ServiceManager.GetService<FiReManager>();

            // When no FiReManager is returned, for example before StartFiReManager has run, the
            // change is dropped.
            if (fiReManager != null)
            {
                fiReManager.Configuration.Proxy = webProxy;
            }
        }

        private void StartStatusNotificationManager()
        {
            StatusNotificationManager statusNotifyManager =
                    this.ApplicationCore.ServiceManager.
                        GetService<StatusNotificationManager>();

            // Started after the operating mode manager and before the supported devices service,
            // following StartServices.
            statusNotifyManager.StartService();
        }
    }
}
