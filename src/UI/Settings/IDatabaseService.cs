/*
 * Exposes SQL Server checks to the database pages, each taking a server and the credential to
 * connect with; the result types come from DatabaseConnectionTester.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Brarebex.NoSpamProxy.Data;
using Brarebex.NoSpamProxy.Setup.UI.DatabaseUser;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// SQL Server checks for the database pages.
    /// </summary>
    public interface IDatabaseService
    {
        Task<IReadOnlyCollection<string>> AvailableDatabases { get; }

        void StartEnumerateSqlInstancesAsync();

        /// <summary>
        /// DatabaseName is null for a server role and holds the database for a db_owner membership.
        /// </summary>
        Task<IReadOnlyList<ExcessivePermission>> GetExcessivePermissionsForSqlUserAsync(string username, string sqlServer, IEnumerable<string> databaseNames, ICredential? adminCredential);

        IReadOnlyCollection<string> RequiredAdministrativePermissions();

        Task<bool> IsCredentialValidAsync(string server, Credential? credential);

        Task<bool> DoesSqlUserExistsAsync(string username, string server, ICredential? adminUser);

        /// <summary>
        /// A failed connection can be reported in the result through CanConnect and Error.
        /// </summary>
        Task<DatabaseConnectionTestResultInfo> TestAdminCredential(string server, Credential? credential, string databaseName);
    }
}
