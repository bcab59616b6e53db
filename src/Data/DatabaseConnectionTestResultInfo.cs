using System.Collections.Generic;

namespace Brarebex.NoSpamProxy.Data
{
    /// <summary>
    /// The outcome of the administrative credential check.
    /// </summary>
    public class DatabaseConnectionTestResultInfo
    {
        public DatabaseConnectionTestResultInfo(bool canConnect, IReadOnlyCollection<string> missingPermissions, bool databaseExists, string? error)
        {
            CanConnect = canConnect;
            MissingPermissions = missingPermissions;
            DatabaseExists = databaseExists;
            Error = error;
        }

        public bool CanConnect { get; }

        /// <summary>
        /// The required server permissions that the login lacks.
        /// </summary>
        public IReadOnlyCollection<string> MissingPermissions { get; }

        public bool DatabaseExists { get; }

        /// <summary>
        /// Why no connection could be made; null when it could.
        /// </summary>
        public string? Error { get; }
    }
}
