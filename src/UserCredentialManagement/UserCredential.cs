namespace Nokia.CareSuite.ServiceToolFramework.UserCredentialManagement
{
    /// <summary>
    /// The signed-in user and the server configuration the sign-in chose.
    /// </summary>
    public sealed class UserCredential
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public ServerConfiguration ServerConfiguration { get; set; }
    }
}
