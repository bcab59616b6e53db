using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Brarebex.NoSpamProxy.Licensing
{
	/// <summary>
	/// A licence as read from the text of license.xml. Parsing errors propagate to the caller.
	/// </summary>
	public class Licence
	{
		public Licence(string licenseContent)
		{
			var expiresOn = XDocument.Parse(licenseContent).Descendants().FirstOrDefault(e => e.Name.LocalName == nameof(ServiceContractExpiresOn));
			if (expiresOn != null)
			{
				ServiceContractExpiresOn = XmlConvert.ToDateTime(expiresOn.Value, XmlDateTimeSerializationMode.RoundtripKind);
			}
		}

		/// <summary>
		/// Null when the licence names no end of the service contract.
		/// </summary>
		public DateTime? ServiceContractExpiresOn { get; }
	}
}
