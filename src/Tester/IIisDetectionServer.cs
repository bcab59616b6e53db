namespace Brarebex.NoSpamProxy.Setup.Tester
{
	/// <summary>
	/// Called over remoting by the IIS detection helper process with the web sites it found.
	/// </summary>
	public interface IIisDetectionServer
	{
		void ReportIisSites(WebSite[] sites);
	}
}
