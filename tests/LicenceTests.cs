/*
 * Checks that a Licence built from licence XML exposes the ServiceContractExpiresOn element as a
 * DateTime, and null when that element is absent.
 */
using System;

using Brarebex.NoSpamProxy.Licensing;

using Xunit;

namespace Brarebex.NoSpamProxy.Setup.Tests
{
	public class LicenceTests
	{
		[Fact]
		public void ServiceContractExpiresOn_IsReadFromTheLicence()
		{
			var licence = new Licence("<License><Customer>Sample</Customer><ServiceContractExpiresOn>2025-02-28</ServiceContractExpiresOn></License>");

			Assert.Equal(new DateTime(2025, 2, 28), licence.ServiceContractExpiresOn);
		}

		[Fact]
		public void ServiceContractExpiresOn_IsNullWithoutServiceContract()
		{
			Assert.Null(new Licence("<License><Customer>Sample</Customer></License>").ServiceContractExpiresOn);
		}
	}
}
