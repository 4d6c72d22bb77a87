// Stand-in for the host application's service model: the service base class, its states and
// the malfunction error. Not the host itself; only what this library calls.
using System;

namespace Nokia.CareSuite.Framework.Service
{
    public enum ServiceState
    {
        Stopped,
        Started,
        Malfunctioned
    }

    /// <summary>
    /// What the service manager needs to stop a service registered under an interface.
    /// </summary>
    public interface IService
    {
        event EventHandler<ServiceStateChangedEventArgs> ServiceStateChanged;

        ServiceState ServiceState { get; }

        void StartService();

        void StopService();
    }

    public abstract class ServiceBase : IService
    {
        private ServiceState serviceState;

        public event EventHandler<ServiceStateChangedEventArgs> ServiceStateChanged;

        /// <summary>
        /// Setting it raises ServiceStateChanged.
        /// </summary>
        public ServiceState ServiceState
        {
            get
            {
                return this.serviceState;
            }

            protected set
            {
                this.serviceState = value;
                EventHandler<ServiceStateChangedEventArgs> handler = this.ServiceStateChanged;
                if (handler != null)
                {
                    handler(this, new ServiceStateChangedEventArgs(value));
                }
            }
        }

        public virtual void StartService()
        {
            this.ServiceState = ServiceState.Started;
        }

        public virtual void StopService()
        {
            this.ServiceState = ServiceState.Stopped;
        }
    }

    public sealed class ServiceStateChangedEventArgs : EventArgs
    {
        public ServiceStateChangedEventArgs(ServiceState serviceState)
        {
            this.ServiceState = serviceState;
        }

        public ServiceState ServiceState { get; private set; }
    }

    public class ServiceMalfunctionedException : Exception
    {
        public ServiceMalfunctionedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
