/*
 * Runs SQL Server checks for the setup, all from one connection string that the constructor builds
 * from the server, Windows or SQL authentication, an optional master catalog and a timeout. Each
 * public check opens its own connection through OpenAsync and disposes it when done.
 * CheckAdminCredentialAsync tests each required permission and the configured database.
 * GetExcessivePermissionsForSqlUserAsync collects server roles, then moves one connection through
 * the named databases looking for db_owner membership. DatabaseExistsAsync serves both of these.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Brarebex.NoSpamProxy.Data
{
    /// <summary>
    /// Checks a SQL Server login: whether it can connect, whether another login exists, which
    /// server permissions it lacks and which roles it holds beyond what the setup grants.
    /// </summary>
    public class DatabaseConnectionTester
    {
        /// <summary>
        /// The server permissions the setup needs to create its databases and logins.
        /// </summary>
        public static readonly IReadOnlyCollection<string> RequiredPermissions = new[] { "CREATE ANY DATABASE", "ALTER ANY LOGIN" };

        /// <summary>
        /// Built once by the constructor and never changed, so every check on one instance targets
        /// the same server, login and catalog.
        /// </summary>
        private readonly string _ConnectionString;
        private readonly string? _DatabaseName;
        private readonly Action<string>? _Log;

        /// <param name="connectToMasterDatabase">
        /// True for the checks that read server-wide catalogs and other databases: they connect to
        /// master rather than to the login's default database, which may be gone.
        /// </param>
        /// <param name="databaseName">The database whose existence the admin check reports.</param>
        /// <param name="connectTimeout">Left at SqlClient's default when null.</param>
        /// <param name="log">Receives the admin check's progress.</param>
        public DatabaseConnectionTester(string server, string? username, string? password, bool connectToMasterDatabase, string? databaseName, TimeSpan? connectTimeout, Action<string>? log)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = server };
            // No user name means Windows authentication.
            if (string.IsNullOrEmpty(username))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = username;
                // A missing password becomes empty, so the builder still gets a value for a login
                // that has none.
                builder.Password = password ?? string.Empty;
            }

            if (connectToMasterDatabase)
            {
                builder.InitialCatalog = "master";
            }

            if (connectTimeout is TimeSpan timeout)
            {
                // ConnectTimeout takes whole seconds, so the value is rounded up: 2.5 s becomes 3
                // and 0.2 s becomes 1, where truncating would give 0, which SqlClient reads as no
                // limit.
                builder.ConnectTimeout = (int)Math.Ceiling(timeout.TotalSeconds);
            }

            _ConnectionString = builder.ConnectionString;
            _DatabaseName = databaseName;
            _Log = log;
        }

        public async Task<bool> IsCredentialValidAsync()
        {
            try
            {
                // The connection is disposed right away; only whether opening throws decides the
                // answer.
                using (await OpenAsync())
                {
                    return true;
                }
            }
            catch (SqlException)
            {
                return false;
            }
        }

        public async Task<bool> DoesSqlUserExistsAsync(string username)
        {
            using var connection = await OpenAsync();
            // sys.server_principals lists server roles as well as logins, so a role with the given
            // name also yields true.
            using var command = new SqlCommand("SELECT COUNT(*) FROM sys.server_principals WHERE name = @name", connection);
            command.Parameters.AddWithValue("@name", username);
            return (int)await command.ExecuteScalarAsync() > 0;
        }

        /// <summary>
        /// Unlike the other checks, a failed connection is returned rather than thrown: CanConnect
        /// is false, there are no missing permissions, DatabaseExists is false and Error holds the
        /// server's message.
        /// </summary>
        public async Task<DatabaseConnectionTestResultInfo> CheckAdminCredentialAsync()
        {
            _Log?.Invoke("Testing the administrative credential.");
            SqlConnection connection;
            try
            {
                connection = await OpenAsync();
            }
            catch (SqlException ex)
            {
                _Log?.Invoke("Cannot connect to the database server: " + ex.Message);
                return new DatabaseConnectionTestResultInfo(false, Array.Empty<string>(), false, ex.Message);
            }

            // Only the opening is guarded above, so a SqlException from the queries below reaches
            // the caller.
            using (connection)
            {
                var missingPermissions = new List<string>();
                foreach (var permission in RequiredPermissions)
                {
                    // With a NULL securable and class, HAS_PERMS_BY_NAME checks a server-wide
                    // permission of the current login.
                    using var command = new SqlCommand("SELECT HAS_PERMS_BY_NAME(NULL, NULL, @permission)", connection);
                    command.Parameters.AddWithValue("@permission", permission);
                    // Anything but a boxed 1, such as 0 or DBNull, counts as missing; for example,
                    // a login holding only CREATE ANY DATABASE ends with a list holding ALTER ANY
                    // LOGIN.
                    if (await command.ExecuteScalarAsync() is not 1)
                    {
                        _Log?.Invoke("Missing server permission " + permission + ".");
                        missingPermissions.Add(permission);
                    }
                }

                // With no configured name the lookup is skipped and false is reported; the
                // null-forgiving operator only restates the IsNullOrEmpty test.
                var databaseExists = !string.IsNullOrEmpty(_DatabaseName) && await DatabaseExistsAsync(connection, _DatabaseName!);
                _Log?.Invoke($"Database {_DatabaseName} exists: {databaseExists}.");
                return new DatabaseConnectionTestResultInfo(true, missingPermissions, databaseExists, null);
            }
        }

        /// <summary>
        /// The server roles of the login, and its db_owner membership in those of the given
        /// databases that exist.
        /// </summary>
        public async Task<IReadOnlyList<ExcessivePermission>> GetExcessivePermissionsForSqlUserAsync(string username, IEnumerable<string> databaseNames)
        {
            var permissions = new List<ExcessivePermission>();
            using var connection = await OpenAsync();
            using (var command = new SqlCommand(
                       "SELECT r.name FROM sys.server_role_members m " +
                       "JOIN sys.server_principals r ON r.principal_id = m.role_principal_id " +
                       "JOIN sys.server_principals l ON l.principal_id = m.member_principal_id " +
                       "WHERE l.name = @name",
                       connection))
            {
                command.Parameters.AddWithValue("@name", username);
                // The reader is disposed when this block ends, before later commands run on the
                // same connection, since a connection without MARS allows only one open reader.
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    permissions.Add(new ExcessivePermission(null, reader.GetString(0)));
                }
            }

            // Null or empty names are skipped, and ToList enumerates the caller's sequence once
            // before the loop starts changing databases.
            foreach (var databaseName in databaseNames.Where(e => !string.IsNullOrEmpty(e)).ToList())
            {
                if (!await DatabaseExistsAsync(connection, databaseName))
                {
                    continue;
                }

                // Catalog views such as sys.database_role_members describe only the current
                // database, so the connection must switch into each one before querying.
                connection.ChangeDatabase(databaseName);
                using var command = new SqlCommand(
                    "SELECT COUNT(*) FROM sys.database_role_members m " +
                    "JOIN sys.database_principals r ON r.principal_id = m.role_principal_id " +
                    "JOIN sys.database_principals u ON u.principal_id = m.member_principal_id " +
                    "WHERE r.name = 'db_owner' AND u.sid = SUSER_SID(@name)",
                    connection);
                command.Parameters.AddWithValue("@name", username);
                if ((int)await command.ExecuteScalarAsync() > 0)
                {
                    permissions.Add(new ExcessivePermission(databaseName, "db_owner"));
                }
            }

            return permissions;
        }

        private static async Task<bool> DatabaseExistsAsync(SqlConnection connection, string databaseName)
        {
            using var command = new SqlCommand("SELECT DB_ID(@name)", connection);
            command.Parameters.AddWithValue("@name", databaseName);
            // DB_ID gives NULL for an unknown name, and that NULL arrives as DBNull; a null result
            // is also read as absent.
            return await command.ExecuteScalarAsync() is not (null or DBNull);
        }

        /// <summary>
        /// Returns only opened connections, which the caller owns and disposes; a connection that
        /// fails to open is disposed here, and the exception is rethrown with its stack trace
        /// intact.
        /// </summary>
        private async Task<SqlConnection> OpenAsync()
        {
            var connection = new SqlConnection(_ConnectionString);
            try
            {
                await connection.OpenAsync();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }
}
