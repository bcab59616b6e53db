namespace Brarebex.NoSpamProxy.Data
{
    /// <summary>
    /// A permission a login holds beyond what the setup grants it: a server role, or a database
    /// role in one of the setup's databases.
    /// </summary>
    public class ExcessivePermission
    {
        public ExcessivePermission(string? databaseName, string role)
        {
            DatabaseName = databaseName;
            Role = role;
        }

        /// <summary>
        /// Null for a server role.
        /// </summary>
        public string? DatabaseName { get; }

        public string Role { get; }
    }
}
