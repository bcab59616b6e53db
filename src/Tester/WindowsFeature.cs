/*
 * Immutable record of one Windows feature parsed from a WindowsFeatureCheck.exe output line: name,
 * installed flag and display name.
 */
namespace Brarebex.NoSpamProxy.Setup.Tester
{
	public class WindowsFeature
	{
		public string Name { get; }

		public bool IsInstalled { get; }

		public string DisplayName { get; }

		public WindowsFeature(string name, bool isInstalled, string displayName)
		{
			Name = name;
			IsInstalled = isInstalled;
			DisplayName = displayName;
		}
	}
}
