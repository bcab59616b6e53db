using Brarebex.NoSpamProxy.Setup.UI.DatabaseUser;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// The database settings an earlier installation left in its configuration.
    /// </summary>
    public class ExistingDatabaseConfiguration
    {
        public ExistingDatabaseConfiguration(string server, string database, ICredential credential)
        {
            Server = server;
            Database = database;
            Credential = credential;
        }

        public string Server { get; }

        public string Database { get; }

        public ICredential Credential { get; }
    }
}
