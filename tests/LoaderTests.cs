/*
 * Drives the loader's start-up steps end to end through Host. InitializeApplicationCore registers
 * services and preferences, StartServices starts them in a fixed order, and StartDeviceManager
 * builds the device pipeline from preferences, the accessor provider and an optional delegate.
 * StartFiReManager builds a server configuration from either the signed-in user or stored
 * preferences. Failure cases feed badly typed preference sections or throwing event handlers to
 * show how each step reports errors through its exception and the load status. The static
 * signed-in user is cleared before and after every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.DeviceSupportAccess;
using Nokia.CareSuite.Framework;
using Nokia.CareSuite.Framework.Service;
using Nokia.CareSuite.Framework.StatusNotificationManagement;
using Nokia.CareSuite.ServiceToolFramework;
using Nokia.CareSuite.ServiceToolFramework.ActionReportLogging;
using Nokia.CareSuite.ServiceToolFramework.ApplicationOperatingModeManagement;
using Nokia.CareSuite.ServiceToolFramework.FeatureConfiguration;
using Nokia.CareSuite.ServiceToolFramework.FiReManagement;
using Nokia.CareSuite.ServiceToolFramework.UserCredentialManagement;
using Xunit;

namespace ServiceToolFramework.Tests
{
    public sealed class LoaderTests : IDisposable
    {
        /// <summary>
        /// string.Format fills {0} with the AuthenticationMethod text, such as NonAuthenticating or
        /// UserNameAndPassword. The template has no other braces, so that is the only substitution.
        /// </summary>
        private const string StoredServer =
            "<Section Name='ServerConfiguration'>" +
            "<Preference Key='RepositoryUrl' Type='string' DefaultValue='http://localhost/repository'/>" +
            "<Preference Key='AuthenticationUrl' Type='string' DefaultValue='http://localhost/authentication'/>" +
            "<Preference Key='ServerName' Type='string' DefaultValue='Stored'/>" +
            "<Preference Key='AuthenticationMethod' Type='string' DefaultValue='{0}'/></Section>";

        public LoaderTests()
        {
            // Clearing at both ends keeps the credential set in
            // StartFiReManagerTakesTheSignedInUsersServer from leaking into tests that expect no
            // user.
            UserCredentialManager.CurrentUserCredential = null;
        }

        public void Dispose()
        {
            UserCredentialManager.CurrentUserCredential = null;
        }

        [Fact]
        public void InitializeApplicationCoreRegistersTheServices()
        {
            using (Host host = new Host())
            {
                // Only the first step runs, yet the status already reads Started and the services
                // and preferences are reachable.
                host.Loader.InitializeApplicationCore();

                Assert.Equal(ServiceToolApplicationCoreLoadStatus.Started, host.Loader.ApplicationCoreLoadingStatus);
                Assert.IsType<ServiceToolApplicationCore>(host.Loader.ApplicationCore);
                Assert.NotNull(host.Service<ActionReportLogManager>());
                Assert.IsType<FeatureActivationPolicyService>(host.Service<IFeatureActivationPolicy>());
                Assert.NotNull(host.Preference<bool>("ActionReportLog/Enabled"));
            }
        }

        [Fact]
        public void InitializeApplicationCoreFailureGivesFailed()
        {
            // A bool preference with the value "maybe" cannot be parsed; the FormatException
            // reaches the caller wrapped in an InitializationException.
            using (Host host = new Host(Host.Section("ActionReportLog", "Enabled", "bool", "maybe")))
            {
                InitializationException exception = Assert.Throws<InitializationException>(() => host.Loader.InitializeApplicationCore());

                Assert.IsType<FormatException>(exception.InnerException);
                Assert.Equal(ServiceToolApplicationCoreLoadStatus.Failed, host.Loader.ApplicationCoreLoadingStatus);
            }
        }

        [Fact]
        public void StartServicesStartsThemInTheWrittenOrder()
        {
            using (Host host = new Host())
            {
                host.Loader.InitializeApplicationCore();
                List<string> started = new List<string>();
                foreach (IService service in new IService[]
                {
                    host.Service<IFeatureActivationPolicy>(), host.Service<DeviceSupportAccessorProvider>(),
                    host.Service<StatusNotificationManager>(), host.Service<ActionReportLogManager>(),
                    host.Service<Nokia.CareSuite.Framework.Preferences.ApplicationPreferencesManager>(),
                    host.Service<FeatureSwitchingService>(), host.Service<Nokia.CareSuite.ServiceToolFramework.SupportedDevices.SupportedDevicesService>(),
                    host.Service<Nokia.CareSuite.ServiceToolFramework.ProductInfo.ProductInformationProviderService>()
                })
                {
                    // Each handler records its sender's type name. The expected list names each
                    // service once, so each one raises exactly one state change during
                    // StartServices.
                    service.ServiceStateChanged += (sender, e) => started.Add(sender.GetType().Name);
                }

                host.Loader.StartServices();

                // Preferences start first and the feature activation policy last; a change to this
                // order in the loader shows up here.
                Assert.Equal(
                    new[]
                    {
                        "ApplicationPreferencesManager", "ActionReportLogManager", "StatusNotificationManager", "SupportedDevicesService",
                        "FeatureSwitchingService", "ProductInformationProviderService", "DeviceSupportAccessorProvider", "FeatureActivationPolicyService"
                    },
                    started);
                // These three services carry no handler above, so they are checked only for their
                // final state.
                Assert.Equal(ServiceState.Started, host.Service<ServiceToolExceptionService>().ServiceState);
                Assert.Equal(ServiceState.Started, host.Service<ApplicationOperatingModeManager>().ServiceState);
                Assert.Equal(ServiceState.Started, host.Service<UserCredentialManager>().ServiceState);
                Assert.Equal(ServiceToolApplicationCoreLoadStatus.Started, host.Loader.ApplicationCoreLoadingStatus);
            }
        }

        [Fact]
        public void StartServicesWrapsFailuresButLetsTimeoutsThrough()
        {
            // Typing Enabled as string lets initialization pass but makes StartServices fail. The
            // inner InitializationException shows that failure is wrapped a second time.
            using (Host host = new Host(Host.Section("ActionReportLog", "Enabled", "string", "yes")))
            {
                host.Loader.InitializeApplicationCore();

                InitializationException exception = Assert.Throws<InitializationException>(() => host.Loader.StartServices());

                Assert.IsType<InitializationException>(exception.InnerException);
                Assert.Equal(ServiceToolApplicationCoreLoadStatus.Failed, host.Loader.ApplicationCoreLoadingStatus);
            }

            using (Host host = new Host())
            {
                host.Loader.InitializeApplicationCore();
                // A TimeoutException thrown from a Started handler reaches the caller unwrapped,
                // though the load status still becomes Failed.
                host.Service<StatusNotificationManager>().ServiceStateChanged += (sender, e) =>
                {
                    if (e.ServiceState == ServiceState.Started)
                    {
                        throw new TimeoutException();
                    }
                };

                Assert.Throws<TimeoutException>(() => host.Loader.StartServices());
                Assert.Equal(ServiceToolApplicationCoreLoadStatus.Failed, host.Loader.ApplicationCoreLoadingStatus);
            }
        }

        [Fact]
        public void StartDeviceManagerBuildsThePipelineConfiguration()
        {
            using (Host host = new Host())
            {
                host.Loader.InitializeApplicationCore();
                host.Loader.StartServices();
                IDeviceSupportAccessor loaded = new DeviceSupportAccessor();
                // This accessor is added after StartServices, yet the pipeline below contains it,
                // so StartDeviceManager reads the provider's list when it is called.
                host.Service<DeviceSupportAccessorProvider>().DeviceSupportAccessors.Add(loaded);

                host.Loader.StartDeviceManager();

                DevicePipelineConfiguration configuration = host.Devices.DevicePipelineConfiguration;
                Assert.Equal(ServiceState.Started, host.Devices.ServiceState);
                Assert.Same(host.Service<DeviceSupportAccessorProvider>(), host.Devices.DeviceSupportAccessorProvider);
                Assert.True(configuration.TreatNoDeviceSupportAccessorAsError);
                Assert.False(configuration.OnlySupportDevicesInSupportedDevicesList);
                // The first accessor in the provider's list becomes the default.
                Assert.Same(host.Service<DeviceSupportAccessorProvider>().DeviceSupportAccessors[0], configuration.DefaultDeviceSupportAccessor);
                Assert.Equal(host.Service<DeviceSupportAccessorProvider>().DeviceSupportAccessors, configuration.DeviceSupportAccessors);
                Assert.Contains(loaded, configuration.DeviceSupportAccessors);
            }
        }

        [Fact]
        public void StartDeviceManagerReadsPreferencesAndTheDelegateHasTheLastWord()
        {
            using (Host host = new Host(
                Host.Section("DevicePipelinePreferences", "TreatNoDeviceSupportAccessorsAsError", "bool", "false"),
                Host.Section("DevicePipelinePreferences", "OnlySupportDevicesInSupportedDevicesList", "bool", "true")))
            {
                bool? onlySupportedSeenByDelegate = null;
                // The delegate runs after the preferences are applied. It sees true from the
                // section, sets false, and false is what remains.
                host.Loader.ConfigureDevicePipelineConfigurationDelegate = configuration =>
                {
                    onlySupportedSeenByDelegate = configuration.OnlySupportDevicesInSupportedDevicesList;
                    configuration.OnlySupportDevicesInSupportedDevicesList = false;
                };

                host.Loader.InitializeApplicationCore();
                host.Loader.StartServices();
                // No device-support plug-in is installed.
                host.Service<DeviceSupportAccessorProvider>().DeviceSupportAccessors.Clear();
                host.Loader.StartDeviceManager();

                Assert.Equal(ServiceState.Started, host.Devices.ServiceState);
                // With no accessors the default is null, and the device manager still starts
                // because treat-as-error is off.
                Assert.Null(host.Devices.DevicePipelineConfiguration.DefaultDeviceSupportAccessor);
                Assert.False(host.Devices.DevicePipelineConfiguration.TreatNoDeviceSupportAccessorAsError);
                Assert.True(onlySupportedSeenByDelegate);
                Assert.False(host.Devices.DevicePipelineConfiguration.OnlySupportDevicesInSupportedDevicesList);
            }
        }

        [Fact]
        public void StartDeviceManagerBeforeStartServicesFails()
        {
            using (Host host = new Host())
            {
                host.Loader.InitializeApplicationCore();

                // Unlike failures in the other two steps, this one leaves the overall load status
                // at Started.
                Assert.Throws<InitializationException>(() => host.Loader.StartDeviceManager());
                Assert.Equal(ServiceToolApplicationCoreLoadStatus.Started, host.Loader.ApplicationCoreLoadingStatus);
                Assert.NotEqual(ServiceState.Started, host.Devices.ServiceState);
            }
        }

        [Fact]
        public void StartFiReManagerTakesTheSignedInUsersServer()
        {
            // The signed-in user's server wins even though the stored section below says
            // NonAuthenticating and names another server.
            UserCredentialManager.CurrentUserCredential = new UserCredential
            {
                Login = "user",
                Password = "secret",
                ServerConfiguration = new ServerConfiguration
                {
                    Name = "Signed in",
                    RepositoryUrl = "http://localhost/signed-in",
                    AuthenticationUrl = "http://localhost/signed-in/authentication",
                    AuthenticationRequired = true,
                    AuthenticationMethod = AuthenticationMethod.UserNameAndPassword
                }
            };
            IWebProxy proxy = new WebProxy("http://localhost:3128");

            // Start has already run all three loader steps, so StartFiReManager runs on a started
            // core.
            using (Host host = new Host(string.Format(StoredServer, "NonAuthenticating")).Start())
            {
                host.Loader.StartFiReManager("Tool", proxy);

                FiReManager fiReManager = host.Service<FiReManager>();
                FiReManagerConfiguration configuration = fiReManager.Configuration;
                Assert.Equal(ServiceState.Started, fiReManager.ServiceState);
                Assert.Equal("Signed in", configuration.ServerName);
                Assert.Equal("http://localhost/signed-in", configuration.RepositoryUrl);
                Assert.Equal("http://localhost/signed-in/authentication", configuration.AuthenticationUrl);
                Assert.True(configuration.AuthenticationRequired);
                Assert.Equal(AuthenticationMethod.UserNameAndPassword, configuration.AuthenticationMethod);
                Assert.Equal("user", configuration.UserName);
                Assert.Equal("secret", configuration.Password);
                Assert.Equal("Tool", configuration.ApplicationName);
                Assert.Equal("3.0", configuration.ApplicationVersion);
                Assert.Equal("Nokia", configuration.ApplicationVendor);
                // The exact proxy instance given is carried into the configuration.
                Assert.Same(proxy, configuration.Proxy);
            }
        }

        [Theory]
        [InlineData("NonAuthenticating", false)]
        [InlineData("UserNameAndPassword", true)]
        public void StartFiReManagerTakesTheStoredServerWithoutAUser(string method, bool authenticationRequired)
        {
            // NonAuthenticating gives AuthenticationRequired false and UserNameAndPassword gives
            // true. With no user, the name and password are empty strings rather than null.
            using (Host host = new Host(string.Format(StoredServer, method)).Start())
            {
                host.Loader.StartFiReManager("Tool");

                FiReManagerConfiguration configuration = host.Service<FiReManager>().Configuration;
                Assert.Equal("Stored", configuration.ServerName);
                Assert.Equal("http://localhost/repository", configuration.RepositoryUrl);
                Assert.Equal("http://localhost/authentication", configuration.AuthenticationUrl);
                Assert.Equal(authenticationRequired, configuration.AuthenticationRequired);
                Assert.Equal(string.Empty, configuration.UserName);
                Assert.Equal(string.Empty, configuration.Password);
                Assert.Equal("Tool", configuration.ApplicationName);
                // The proxy argument is omitted here, and the configuration ends up with no proxy.
                Assert.Null(configuration.Proxy);
            }
        }

        [Fact]
        public void StartFiReManagerFailsOnAnUnknownStoredMethod()
        {
            // The lower-case method text is rejected, so matching is case-sensitive; the
            // ArgumentException leaves no FiReManager registered.
            using (Host host = new Host(string.Format(StoredServer, "nonauthenticating")).Start())
            {
                Assert.Throws<ArgumentException>(() => host.Loader.StartFiReManager("Tool", null));
                Assert.Null(host.Service<FiReManager>());
            }
        }

        [Fact]
        public void StartFiReManagerWithoutAUserOrStoredServerUsesDefaults()
        {
            // With neither a user nor a stored server section, the manager still starts, but the
            // name and proxy given are not applied either.
            using (Host host = new Host().Start())
            {
                host.Loader.StartFiReManager("Tool", new WebProxy("http://localhost:3128"));

                FiReManager fiReManager = host.Service<FiReManager>();
                Assert.Equal(ServiceState.Started, fiReManager.ServiceState);
                Assert.Null(fiReManager.Configuration.RepositoryUrl);
                Assert.Null(fiReManager.Configuration.ApplicationName);
                Assert.Null(fiReManager.Configuration.Proxy);
            }
        }

        [Fact]
        public void ProxyChangeReachesTheFiReManagerOnceItExists()
        {
            using (Host host = new Host().Start())
            {
                UserCredentialManager userCredentialManager = host.Service<UserCredentialManager>();
                // No FiReManager exists yet, so this first change has nothing to reach.
                userCredentialManager.ChangeProxySettings(new WebProxy("http://localhost:1"));
                host.Loader.StartFiReManager("Tool");
                IWebProxy proxy = new WebProxy("http://localhost:3128");

                // After the manager starts, a later proxy change replaces its configuration's
                // proxy with this same instance.
                userCredentialManager.ChangeProxySettings(proxy);

                Assert.Same(proxy, host.Service<FiReManager>().Configuration.Proxy);
            }
        }
    }
}
