/*
 * Answers SQL Server questions for the setup UI by building a new connection tester for each call
 * from the given server and credentials and delegating the work to it. Enumeration of the
 * reachable SQL instances starts in the constructor on a thread-pool task. AvailableDatabases
 * exposes the result of that enumeration, and it yields an empty list if the enumeration throws.
 */
using Brarebex.NoSpamProxy.Setup.UI.DatabaseUser;
using Brarebex.NoSpamProxy.Setup.UI.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ExcessivePermission = Brarebex.NoSpamProxy.Data.ExcessivePermission;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public class DatabaseService : IDatabaseService
    {
        private readonly ILogger _Logger;

        /// <summary>
        /// Starts as an already completed empty list and is replaced on each
        /// StartEnumerateSqlInstancesAsync call; callers already awaiting an older task still get
        /// the older result.
        /// </summary>
        public Task<IReadOnlyCollection<string>> AvailableDatabases { get; private set; } = Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());

        public DatabaseService(ILogger logger)
        {
            _Logger = logger;
            StartEnumerateSqlInstancesAsync();
        }

        /// <summary>
        /// Returns at once. The completion source turns the background enumeration into a task that
        /// never faults, because any exception becomes an empty result.
        /// </summary>
        public void StartEnumerateSqlInstancesAsync()
        {
            var tcs = new TaskCompletionSource<IReadOnlyCollection<string>>();
            Task.Run(
                () =>
                    {
                        try
                        {
                            tcs.SetResult(SqlEnumerator.EnumerateSqlInstances());
                        }
                        catch
                        {
                            tcs.SetResult(Array.Empty<string>());
                        }
                    });
            AvailableDatabases = tcs.Task;
        }

        public Task<IReadOnlyList<ExcessivePermission>> GetExcessivePermissionsForSqlUserAsync(string username, string sqlServer, IEnumerable<string> databaseNames, ICredential? adminCredential)
        {
            // The fourth tester argument is true here and in TestAdminCredential, and false in the
            // other checks. A null admin credential passes a null username and password.
            return new Data.DatabaseConnectionTester(sqlServer, adminCredential?.Username, adminCredential?.Password, true, null, null, null).GetExcessivePermissionsForSqlUserAsync(username, databaseNames);
        }

        public IReadOnlyCollection<string> RequiredAdministrativePermissions()
        {
            return Data.DatabaseConnectionTester.RequiredPermissions;
        }

        public Task<bool> IsCredentialValidAsync(string server, Credential? credential)
        {
            return new Data.DatabaseConnectionTester(server, credential?.Username, credential?.Password, false, null, null, null).IsCredentialValidAsync();
        }

        public Task<bool> DoesSqlUserExistsAsync(string username, string server, ICredential? adminUser)
        {
            // The checks run in the order admin, username, server; the first failing one throws
            // synchronously instead of returning a faulted task.
            if (adminUser == null)
            {
                throw new ArgumentNullException(nameof(adminUser));
            }

            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(username));
            }

            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(server));
            }

            return new Data.DatabaseConnectionTester(server, adminUser?.Username, adminUser?.Password, false, null, null, null).DoesSqlUserExistsAsync(username);
        }

        public Task<Data.DatabaseConnectionTestResultInfo> TestAdminCredential(string server, Credential? credential, string databaseName)
        {
            // Only this call passes a database name and a callback that forwards the tester's
            // messages to the logger.
            return new Data.DatabaseConnectionTester(server,
                                                     credential?.Username,
                                                     credential?.Password,
                                                     true,
                                                     databaseName,
                                                     null,
                                                     s => _Logger.Log(s)).CheckAdminCredentialAsync();
        }
    }
}
