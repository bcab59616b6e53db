/*
 * Publishes itself over a .NET Remoting IPC channel so a separately started process can report IIS
 * sites back. Execute registers the channel and exposes the object as "IISDetection". It then runs
 * the supplied action synchronously, tears everything down and returns whatever ReportIisSites
 * stored. The result is null if nothing was reported, and the action's bool result is ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	internal sealed class IisDetectionServer : MarshalByRefObject, IIisDetectionServer
	{
		private IEnumerable<WebSite> _Sites;

		public IEnumerable<WebSite> Execute(Func<bool> startProxyProcessAction)
		{
			var channel = new IpcChannel(
				new Hashtable
				{
					{"portName", "BrarebexMailGatewaySetup"}, {"exclusiveAddressUse", false}
				},
				null,
				null);

			// The second argument enables channel security.
			ChannelServices.RegisterChannel(channel, true);
			RemotingServices.Marshal(this, "IISDetection");

			startProxyProcessAction();

			RemotingServices.Disconnect(this);
			ChannelServices.UnregisterChannel(channel);
			return _Sites;
		}

		public void ReportIisSites(WebSite[] sites)
		{
			if (sites == null) throw new ArgumentNullException(nameof(sites));
			// Copies into a list, so later changes to the caller's array do not alter the stored
			// result.
			_Sites = sites.ToList();
		}
	}
}
