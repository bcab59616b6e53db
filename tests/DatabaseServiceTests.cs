using System;
using System.Collections.Generic;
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
				using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(sqlServerKey, true);
				key.DeleteValue("InstalledInstances");
			}
		}

		[Fact]
		public async Task DoesSqlUserExistsAsync_RejectsMissingArguments()
		{
			var service = new DatabaseService(new ListLogger());
			var admin = new Credential("sa", "secret");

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

			var result = await service.TestAdminCredential(ClosedServer, new Credential("sa", "secret"), "NoSpamProxyGatewayRole");

			Assert.False(result.CanConnect);
			Assert.False(result.DatabaseExists);
			Assert.NotEmpty(result.Error);
			Assert.NotEmpty(logger.Messages);
		}
	}
}
