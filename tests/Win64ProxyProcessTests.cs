/*
 * Checks both calls of Win64ProxyProcess against the WindowsFeatureCheck helper. The helper is
 * steered through the WINDOWS_FEATURES and SERVER_MANAGER_LOG environment variables, which the
 * test process sets and the started helper inherits.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Brarebex.NoSpamProxy.Setup.Tester;

using Xunit;

namespace Brarebex.NoSpamProxy.Setup.Tests
{
	/// <summary>
	/// Runs against the WindowsFeatureCheck.exe stand-in (stubs/WindowsFeatureCheck) that the build
	/// puts next to the setup assembly.
	/// </summary>
	public class Win64ProxyProcessTests
	{
		[Fact]
		public async Task EnumerateWindowsFeaturesAsync_ReadsTheHelpersFeatures()
		{
			var featuresFile = Path.GetTempFileName();
			// Each line holds the feature name, the installed flag and the display name, separated
			// by tabs. The helper echoes these lines back, followed by a closing empty line.
			File.WriteAllLines(featuresFile, new[] { "Web-Common-Http\tTrue\tCommon HTTP Features", "Web-Asp-Net45\tFalse\tASP.NET 4.5" });
			Environment.SetEnvironmentVariable("WINDOWS_FEATURES", featuresFile);

			var features = await Win64ProxyProcess.EnumerateWindowsFeaturesAsync();

			Assert.Equal(2, features.Count);
			Assert.True(features["Web-Common-Http"].IsInstalled);
			Assert.Equal("Common HTTP Features", features["Web-Common-Http"].DisplayName);
			Assert.False(features["Web-Asp-Net45"].IsInstalled);
		}

		[Fact]
		public void StartServerManager_StartsTheHelper()
		{
			var log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
			Environment.SetEnvironmentVariable("SERVER_MANAGER_LOG", log);

			Win64ProxyProcess.StartServerManager();

			// Polls for the log file up to 300 times at 100 ms each, about 30 seconds, instead of
			// expecting it to exist as soon as the call returns.
			for (var i = 0; i < 300 && !File.Exists(log); i++)
			{
				Thread.Sleep(100);
			}

			Assert.True(File.Exists(log));
		}
	}
}
