// Stand-in for the host application's framework: the core that a host builds, its service
// manager and the initialization error. Not the host itself; only what this library calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Nokia.CareSuite.Framework.Preferences;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.Framework
{
    /// <summary>
    /// Base of an application core: holds the default preferences and, once initialized, the
    /// service manager with the preferences manager registered.
    /// </summary>
    public abstract class ApplicationCore : IDisposable
    {
        public ReadOnlyCollection<XmlDocument> DefaultPreferences { get; set; }

        public ServiceManager ServiceManager { get; private set; }

        public virtual void Initialize()
        {
            this.ServiceManager = new ServiceManager();
            this.ServiceManager.AddService<ApplicationPreferencesManager>(new ApplicationPreferencesManager(this.DefaultPreferences));
        }

        public virtual void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Holds one service per registered type.
    /// </summary>
    public sealed class ServiceManager
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService<T>(T service) where T : class
        {
            this.services[typeof(T)] = service;
        }

        /// <summary>
        /// Gives null for a type that is not registered.
        /// </summary>
        public T GetService<T>() where T : class
        {
            object service;
            this.services.TryGetValue(typeof(T), out service);
            return service as T;
        }

        /// <summary>
        /// Stops every registered service that is running, in the order they were registered.
        /// </summary>
        public void StopServices()
        {
            foreach (object service in this.services.Values)
            {
                IService runningService = service as IService;
                if (runningService != null && runningService.ServiceState == ServiceState.Started)
                {
                    runningService.StopService();
                }
            }
        }
    }

    public class InitializationException : Exception
    {
        public InitializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
