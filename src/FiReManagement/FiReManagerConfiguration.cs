/*
 * A plain settings holder whose properties keep whatever they are given, with no checks between
 * them. FiReManager's parameterless constructor starts it with every property unset, and
 * AuthenticationMethod uses the same enum as ServerConfiguration.
 */
using System.Net;

namespace Nokia.CareSuite.ServiceToolFramework.FiReManagement
{
    /// <summary>
    /// The server, user and application settings a FiReManager works with.
    /// </summary>
    public sealed class FiReManagerConfiguration
    {
        public string RepositoryUrl { get; set; }

        public string AuthenticationUrl { get; set; }

        public string ServerName { get; set; }

        public bool AuthenticationRequired { get; set; }

        public AuthenticationMethod AuthenticationMethod { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }

        public string ApplicationVendor { get; set; }

        public IWebProxy Proxy { get; set; }
    }
}
