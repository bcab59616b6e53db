/*
 * Checks the Windows Installer wrappers Product and ProductInstallation against registrations
 * written to a tab-separated file named by MSI_REGISTRATIONS. xUnit creates a new class instance
 * for each test, so the constructor rewrites that file before every test. Two products share one
 * upgrade code. The first has a name, a version, an install location and two components. The
 * second has a lowercase product code and a 300-character name.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.Deployment.WindowsInstaller;

using Brarebex.NoSpamProxy.Setup.Tester;

using Xunit;

namespace Brarebex.NoSpamProxy.Setup.Tests
{
	/// <summary>
	/// Runs against the Windows Installer stand-in (stubs/msi), which answers from the registrations
	/// written here.
	/// </summary>
	public class WindowsInstallerTests
	{
		private static readonly Guid UpgradeCode = new Guid("F4F03F77-B4EA-42BF-B45C-47A1C4A8D609");
		private static readonly Guid InstalledProduct = new Guid("0F2E8B7C-6A1D-4D3E-9B5A-1C2D3E4F5A6B");
		private static readonly Guid LongNamedProduct = new Guid("7A6B5C4D-3E2F-4A1B-8C9D-0E1F2A3B4C5D");
		private static readonly Guid LocalComponent = new Guid("331A1B99-B0A8-4941-90BF-D11F1041899C");
		private static readonly Guid AbsentComponent = new Guid("48EA95C1-C81A-4060-BEDE-F23AEE6B4D6B");
		/// <summary>
		/// The 300-character name checks that a long property value comes back whole.
		/// </summary>
		private static readonly string LongName = new string('N', 300);

		public WindowsInstallerTests()
		{
			var registrations = Path.Combine(Path.GetTempPath(), "msi-registrations.txt");
			// Each property and component line belongs to the product line above it.
			File.WriteAllLines(registrations, new[]
			{
				$"product\t{InstalledProduct:B}\t{UpgradeCode:B}\t5",
				"property\tProductName\tManagement Service",
				"property\tVersionString\t15.2.3",
				"property\tInstallLocation\t/opt/sample/",
				$"component\t{LocalComponent:B}\t3\t/opt/sample/bin/Service.exe",
				$"component\t{AbsentComponent:B}\t2\t",
				$"product\t{LongNamedProduct.ToString("B").ToLowerInvariant()}\t{UpgradeCode:B}\t3",
				"property\tProductName\t" + LongName,
			});
			Environment.SetEnvironmentVariable("MSI_REGISTRATIONS", registrations);
		}

		[Fact]
		public void FindRelatedProducts_ReadsTheRegisteredProducts()
		{
			var products = Product.FindRelatedProducts(UpgradeCode).ToList();

			// Assert.Equal on sequences also compares order, so the products must come back in the
			// order they were registered. The lowercase product code must still be found.
			Assert.Equal(new[] { "Management Service", LongName }, products.Select(e => e.Name));
			Assert.Equal(new Version(15, 2, 3), products[0].Version);
			Assert.Equal("/opt/sample/", products[0].InstallationDirectory);
			// An upgrade code with no registrations yields an empty sequence rather than an
			// exception.
			Assert.Empty(Product.FindRelatedProducts(Guid.NewGuid()));
		}

		[Fact]
		public void ProductState_IsInstalledOnlyForARegisteredProduct()
		{
			Assert.Equal(ProductState.Installed, new Product(InstalledProduct).ProductState);
			Assert.Equal(ProductState.Installed, new Product(LongNamedProduct).ProductState);
			Assert.Equal(ProductState.None, new Product(Guid.NewGuid()).ProductState);
		}

		[Fact]
		public void Name_OfAnUnknownProduct_Fails()
		{
			// Reading Name of an unregistered product throws ProductAccessFailedException, whereas
			// ProductState reports None for the same case.
			Assert.Throws<ProductAccessFailedException>(() => new Product(Guid.NewGuid()).Name);
		}

		[Fact]
		public void TryGetComponentPath_GivesThePathOfALocalComponentOnly()
		{
			var product = new ProductInstallation(InstalledProduct.ToString("B"));

			// TryGetComponentPath succeeds only for the component registered with a path. For the
			// other component it returns false and sets path to null.
			Assert.True(product.TryGetComponentPath(LocalComponent, out var path));
			Assert.Equal("/opt/sample/bin/Service.exe", path);
			Assert.False(product.TryGetComponentPath(AbsentComponent, out path));
			Assert.Null(path);
		}
	}
}
