namespace Brarebex.NoSpamProxy.Setup.Tester
{
	/// <summary>
	/// Windows error codes that Windows Installer returns.
	/// </summary>
	public enum MsiError : uint
	{
		Success = 0,
		MoreData = 234,
		NoMoreItems = 259
	}
}
