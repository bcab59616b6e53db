/*
 * Hosts the managed setup application inside the WiX Burn engine. Run first copies name=value
 * command-line arguments into typed engine variables and hooks a last-chance exception handler. It
 * then builds the shared InstallerMainViewModel around a SettingsService and shows the dialog only
 * in full or passive display mode. Finally it pumps the WPF dispatcher and, once that returns,
 * calls Stop with ActionResult.Success on the settings service's bootstrapper, all inside the
 * using block so the service is disposed afterwards.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Deployment.WindowsInstaller;


using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Brarebex.NoSpamProxy.Setup.Settings;
using Brarebex.NoSpamProxy.Setup.Tester;
using Brarebex.NoSpamProxy.Setup.UI.Installer;

using Action = System.Action;

[assembly: BootstrapperApplication(typeof(Brarebex.NoSpamProxy.Setup.Bootstrapper))]

namespace Brarebex.NoSpamProxy.Setup
{
	public sealed class Bootstrapper : BootstrapperApplication
	{
		/// <summary>
		/// Static so other code can reach the view model; each Run call replaces it.
		/// </summary>
		public  static InstallerMainViewModel ViewModel { get; private set; }

		protected override void Run()
		{
			PopulateVariablesFromArguments();
			Engine.Log(LogLevel.Verbose, "Running the NoSpamProxy Bootstrapper application.");

			AppDomain.CurrentDomain.UnhandledException += this.CurrentDomainOnUnhandledException;

			using (var settingsService = new SettingsService(this))
			{
				ViewModel = new InstallerMainViewModel(settingsService);

				// In any other display mode no dialog is shown, but the dispatcher below still
				// runs.
				if (Command.Display == Display.Full || Command.Display == Display.Passive)
				{
					Engine.Log(LogLevel.Verbose, "Creating the user interface");
					ViewModel.ShowEditItemDialog();
				}

				// If the current dispatcher is already shutting down, both Dispatcher.Run and the
				// Stop call are skipped.
				if (Dispatcher.CurrentDispatcher.HasShutdownStarted == false)
				{
					Dispatcher.Run();
					settingsService.Bootstrapper.Stop(ActionResult.Success);
				}
			}
		}

		private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Only logs and informs the user; it does not keep a terminating exception from ending
			// the process.
			Engine.Log(LogLevel.Error, $"An unhandled exception occurred. Terminating error: {e.IsTerminating}. Error: {e.ExceptionObject}");
			MessageBox.Show($"An unexpected error occurred and the setup cannot continue. Please report this to the NoSpamProxy support. Error: {e.ExceptionObject}");
		}

		private void PopulateVariablesFromArguments()
		{
			foreach (string arg in Command.GetCommandLineArgs())
			{
				// The count of 2 splits only at the first '=', so "A=b=c" gives name "A" and value
				// "b=c". An empty name or value is removed and leaves a single token, so the
				// argument is skipped.
				var tokens = arg?.Split(new[] {'='}, 2, StringSplitOptions.RemoveEmptyEntries);
				if (tokens?.Length != 2)
				{
					continue;
				}

				// Type checks run in a fixed order. "5" becomes a numeric variable, and "1.2.3"
				// fails the long parse and becomes a version. Anything else is stored as a string.
				if (long.TryParse(tokens[1], out var numeric))
				{
					Engine.NumericVariables[tokens[0]] = numeric;
				}
				else if (Version.TryParse(tokens[1], out var version))
				{
					Engine.VersionVariables[tokens[0]] = version;
				}
				else
				{
					Engine.StringVariables[tokens[0]] = tokens[1];
				}
			}
		}
	}
}
