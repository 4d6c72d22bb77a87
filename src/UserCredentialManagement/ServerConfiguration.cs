using Nokia.CareSuite.ServiceToolFramework.FiReManagement;

namespace Nokia.CareSuite.ServiceToolFramework.UserCredentialManagement
{
    /// <summary>
    /// The firmware repository server a user signed in to.
    /// </summary>
    public sealed class ServerConfiguration
    {
        public string Name { get; set; }

        public string RepositoryUrl { get; set; }

        public string AuthenticationUrl { get; set; }

        public bool AuthenticationRequired { get; set; }

        public AuthenticationMethod AuthenticationMethod { get; set; }
    }
}
