namespace Nokia.CareSuite.ServiceToolFramework.FiReManagement
{
    /// <summary>
    /// How the firmware repository server checks the user; every method but NonAuthenticating
    /// needs a user name and password.
    /// </summary>
    public enum AuthenticationMethod
    {
        NonAuthenticating,
        UserNameAndPassword
    }
}
