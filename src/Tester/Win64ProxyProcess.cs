/*
 * Runs helper executables beside the setup assembly to inspect the machine.
 * WindowsFeatureCheck.exe lists Windows features on standard output or opens Server Manager.
 * IISDetection.exe reports IIS sites back through IisDetectionServer. Both enumerations run via
 * Task.Run, so callers can await them off the calling thread, and failures surface as faulted
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using InfiniTec.Collection.Generic;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Brarebex.NoSpamProxy.UI.Common;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	public static class Win64ProxyProcess
	{
		/// <summary>
		/// Win32Exception native code that EnumerateIisWebsitesAsync treats as a cancelled launch,
		/// returning false without logging.
		/// </summary>
		public const int UserCanceledError = 1223;

		public static readonly string[] WindowsServer2012Features =
		{
			"Web-Common-Http",
			"Web-Static-Content",
			"Web-Http-Errors",
			"Web-ISAPI-Ext",
			"Web-ISAPI-Filter",
			"Web-Security",
			"Web-Filtering",
			"Web-Stat-Compression",
			"Web-Dyn-Compression",
			"Web-Mgmt-Tools", 
			"Web-Asp-Net45",
			"Web-Net-Ext45",
			"NET-Framework-45-ASPNET",
			"NET-Framework-45-Core"
		};

		public static Task<KeyedCollection<string, WindowsFeature>> EnumerateWindowsFeaturesAsync()
		{
			return Task.Run(() =>
				{
					var processPath = GetProcessPath("WindowsFeatureCheck.exe");

					using var proxyProcess = new Process
					{
						StartInfo = new ProcessStartInfo(processPath, "-EnumWindowsFeatures")
						{
							RedirectStandardOutput = true,
							UseShellExecute = false,
							CreateNoWindow = true
						}
					};

					// The process is never waited on. Its output is read until the loop stops,
					// then the Process object is disposed.
					proxyProcess.Start();

					var sr = proxyProcess.StandardOutput;
					var features = new KeyedCollection<string, WindowsFeature>(f => f.Name);
					while (true)
					{
						var line = sr.ReadLine();

						if (line.IsNullOrEmpty())
							break;
						// Each line holds three tab-separated fields: name, installed flag and
						// display name, as in "Web-Common-Http\tTrue\tCommon HTTP Features". Fewer
						// fields or a flag other than "True" or "False" throws and faults the
						// task.
						var arr = line.Split('\t');
						features.Add(new WindowsFeature(arr[0], bool.Parse(arr[1]), arr[2]));
					}

					return features;
				}
			);
		}

		public static Task<IEnumerable<WebSite>> EnumerateIisWebsitesAsync(Engine engine)
		{
			return Task.Run(() =>
			{
				var iisDetectionServer = new IisDetectionServer();

				return iisDetectionServer.Execute(() =>
				{
					string processPath = GetProcessPath("IISDetection.exe");

					// A missing file is only logged. Start then fails, and that failure is caught
					// and logged below.
					if (!File.Exists(processPath))
					{
						engine.Log(LogLevel.Standard, $"Cannot find the path {processPath}.");
					}

					using Process proxyProcess = new Process
					{
						StartInfo =
						{
							FileName = processPath,
							UseShellExecute = true,
							CreateNoWindow = true
						},
						EnableRaisingEvents = true
					};

					try
					{
						proxyProcess.Start();
						// Blocks until the helper exits; any sites it reports meanwhile reach the
						// IisDetectionServer through IPC.
						proxyProcess.WaitForExit();
					}
					catch (Win32Exception win32Exception) when (win32Exception.NativeErrorCode == UserCanceledError)
					{
						// Execute ignores this false, so the task yields whatever sites were
						// reported, possibly null.
						return false;
					}
					catch (Exception ex)
					{
						engine.Log(LogLevel.Error, $"An unexpected error occured: {ex.FormatException()}");
						return false;
					}

					return true;
				});
			});
		}

		public static void StartServerManager()
		{
			// Fire and forget: the process is neither awaited nor disposed.
			Process.Start(new ProcessStartInfo(GetProcessPath("WindowsFeatureCheck.exe"), "-StartServerManager")
			{
				CreateNoWindow = true,
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			});
		}

		public static string GetProcessPath(string filename)
		{
			// Helpers are looked up in the directory of the executing assembly, not the working
			// directory.
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
		}
	}
}
