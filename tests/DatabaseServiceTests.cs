/*
 * Exercises DatabaseService's server discovery and its credential checks. Discovery is fed two
 * ways: a registry value listing installed SQL Server instances, and a file of network server
 * names named by SQL_NETWORK_SERVERS. The credential checks point at a loopback port with no
 * listener, so every connection attempt fails. A static constructor registers the ODBC driver
 * through ODBCSYSINI once, before any test runs. The tests that set a registry value or an
 * environment variable remove it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

using Brarebex.NoSpamProxy.Setup.Settings;
using Brarebex.NoSpamProxy.Setup.UI.DatabaseUser;
using Brarebex.NoSpamProxy.Setup.UI.Settings;

using Xunit;

namespace Brarebex.NoSpamProxy.Setup.Tests
{
	public class DatabaseServiceTests
	{
		// Nothing listens on port 1 of the loopback address.
		private const string ClosedServer = "tcp:127.0.0.1,1";

		static DatabaseServiceTests()
		{
			// Registers the SQL Server ODBC driver stand-in (stubs/odbc) before the first enumeration
			// reads the unixODBC settings.
			var odbcFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			// The ini section name SQL Server is the driver name being registered. Its Driver path
			// resolves against the test output folder.
			File.WriteAllText(Path.Combine(odbcFolder, "odbcinst.ini"), "[SQL Server]\nDriver=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libsqlserverodbc.so") + "\n");
			Environment.SetEnvironmentVariable("ODBCSYSINI", odbcFolder);
		}

		/// <summary>
		/// Collects every logged message at any level. The lock keeps concurrent Log calls from
		/// corrupting the list.
		/// </summary>
		private sealed class ListLogger : ILogger
		{
			public List<string> Messages { get; } = new List<string>();

			public void Log(string message, LogLevel level = LogLevel.Verbose, string caller = null)
			{
				lock (Messages)
				{
					Messages.Add(message);
				}
			}
		}

		[Fact]
		public async Task AvailableDatabases_ListsInstalledInstancesFromTheRegistry()
		{
			const string sqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
			using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(sqlServerKey))
			{
				// MSSQLSERVER is the default instance, so it must be listed as plain (local),
				// while the named instance is listed as (local)\SQLEXPRESS.
				key.SetValue("InstalledInstances", new[] { "MSSQLSERVER", "SQLEXPRESS" }, RegistryValueKind.MultiString);
			}

			try
			{
				var instances = await new DatabaseService(new ListLogger()).AvailableDatabases;

				Assert.Contains("(local)", instances);
				Assert.Contains(@"(local)\SQLEXPRESS", instances);
			}
			finally
			{
				// Only the value is deleted; the key created above stays in the registry.
				using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(sqlServerKey, true);
				key.DeleteValue("InstalledInstances");
			}
		}

		[Fact]
		public async Task AvailableDatabases_ListsTheWholeNetworkServerNamesOfALongBrowseResult()
		{
			var serversFile = Path.GetTempFileName();
			// A thousand names, NETSQL0001 through NETSQL1000, make a long browse result. The
			// pattern check below fails if any name comes back cut short or joined to another.
			File.WriteAllLines(serversFile, Enumerable.Range(1, 1000).Select(i => $"NETSQL{i:0000}"));
			Environment.SetEnvironmentVariable("SQL_NETWORK_SERVERS", serversFile);

			try
			{
				var instances = await new DatabaseService(new ListLogger()).AvailableDatabases;

				Assert.Contains("NETSQL0001", instances);
				Assert.All(instances, name => Assert.Matches(@"^NETSQL\d{4}$", name));
			}
			finally
			{
				Environment.SetEnvironmentVariable("SQL_NETWORK_SERVERS", null);
			}
		}

		[Fact]
		public async Task DoesSqlUserExistsAsync_RejectsMissingArguments()
		{
			var service = new DatabaseService(new ListLogger());
			var admin = new Credential("sa", "secret");

			// Assert.ThrowsAsync requires the exact exception type, so a null credential must give
			// ArgumentNullException while an empty user or server gives ArgumentException.
			await Assert.ThrowsAsync<ArgumentNullException>(() => service.DoesSqlUserExistsAsync("user", ClosedServer, null));
			await Assert.ThrowsAsync<ArgumentException>(() => service.DoesSqlUserExistsAsync("", ClosedServer, admin));
			await Assert.ThrowsAsync<ArgumentException>(() => service.DoesSqlUserExistsAsync("user", "", admin));
		}

		[Fact]
		public async Task IsCredentialValidAsync_IsFalseWhenTheServerCannotBeReached()
		{
			var service = new DatabaseService(new ListLogger());

			Assert.False(await service.IsCredentialValidAsync(ClosedServer, new Credential("sa", "secret")));
		}

		[Fact]
		public async Task TestAdminCredential_ReportsTheConnectionFailure()
		{
			var logger = new ListLogger();
			var service = new DatabaseService(logger);

			// With the server unreachable, the result must report no connection and no database,
			// carry an error text, and the failure must have been logged.
			var result = await service.TestAdminCredential(ClosedServer, new Credential("sa", "secret"), "NoSpamProxyGatewayRole");

			Assert.False(result.CanConnect);
			Assert.False(result.DatabaseExists);
			Assert.NotEmpty(result.Error);
			Assert.NotEmpty(logger.Messages);
		}
	}
}
