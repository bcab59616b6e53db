// Stand-in for the setup's WindowsFeatureCheck.exe helper. The Windows features it would query
// and Server Manager are not on this machine, so:
//   -EnumWindowsFeatures  prints the lines "name<TAB>installed<TAB>display name" of the file named
//                         by the environment variable WINDOWS_FEATURES, then an empty line;
//   -StartServerManager   appends a line to the file named by SERVER_MANAGER_LOG, recording that
//                         Server Manager was asked to start.
using System;
using System.IO;

internal static class Program
{
	private static int Main(string[] args)
	{
		switch (args.Length == 1 ? args[0] : null)
		{
			case "-EnumWindowsFeatures":
				foreach (var line in File.ReadAllLines(Environment.GetEnvironmentVariable("WINDOWS_FEATURES")))
				{
					if (line.Length > 0)
					{
						Console.WriteLine(line);
					}
				}

				Console.WriteLine();
				return 0;
			case "-StartServerManager":
				File.AppendAllText(Environment.GetEnvironmentVariable("SERVER_MANAGER_LOG"), "Server Manager started" + Environment.NewLine);
				return 0;
			default:
				Console.Error.WriteLine("Usage: WindowsFeatureCheck -EnumWindowsFeatures | -StartServerManager");
				return 1;
		}
	}
}
