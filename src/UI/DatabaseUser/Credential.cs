namespace Brarebex.NoSpamProxy.Setup.UI.DatabaseUser
{
    public class Credential : ICredential
    {
        /// <summary>
        /// Windows authentication: no user name and no password.
        /// </summary>
        public static Credential IntegratedAuthentication { get; } = new Credential(null, null);

        public Credential(string? username, string? password)
        {
            Username = username;
            Password = password;
        }

        public string? Username { get; }

        public string? Password { get; }
    }
}
