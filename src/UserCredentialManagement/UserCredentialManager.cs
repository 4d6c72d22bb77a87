using System;
using System.Net;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.ServiceToolFramework.UserCredentialManagement
{
    public sealed class UserCredentialManager : ServiceBase
    {
        /// <summary>
        /// Raised with the new IWebProxy as the sender.
        /// </summary>
        public event EventHandler ProxySettingsChanged;

        /// <summary>
        /// Set by a sign-in; null while no user is signed in.
        /// </summary>
        public static UserCredential CurrentUserCredential { get; set; }

        public void ChangeProxySettings(IWebProxy proxy)
        {
            EventHandler proxySettingsChangedHandler = this.ProxySettingsChanged;
            if (proxySettingsChangedHandler != null)
            {
                proxySettingsChangedHandler(proxy, EventArgs.Empty);
            }
        }
    }
}
