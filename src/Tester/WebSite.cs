/*
 * Serializable IIS site record, so it can cross the remoting channel into ReportIisSites; values
 * are fixed at construction.
 */
using System;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	[Serializable]
	public class WebSite
	{
		public string Name { get; private set; }

		public bool IsSslEnabled { get; private set; }

		public Int64 Id { get; private set; }

		public WebSite(string name, Int64 id, bool isSslEnabled)
		{
			Name = name;
			IsSslEnabled = isSslEnabled;
			Id = id;
		}
	}
}
