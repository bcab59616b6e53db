namespace Brarebex.NoSpamProxy.Setup.Tester
{
	/// <summary>
	/// Windows Installer's INSTALLSTATE values.
	/// </summary>
	public enum MsiInstallState
	{
		Local = 3,
		Default = 5
	}
}
