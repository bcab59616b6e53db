/*
 * Checks that BootstrapperMetadata.Load reads the bundle's display name and each package's type,
 * vital flag and version from a BootstrapperApplicationData.xml file. It also checks that Load
 * rejects metadata that lacks the bundle properties or a package type. Every test overwrites that
 * one shared file before calling Load(null), so the write must come first.
 */
using System;
using System.IO;

using Brarebex.NoSpamProxy.Setup.UI.Settings;

using Xunit;

namespace Brarebex.NoSpamProxy.Setup.Tests
{
	public class BootstrapperMetadataTests
	{
		/// <summary>
		/// Wraps the given elements in a root element in the WiX BootstrapperApplicationData
		/// namespace. It overwrites the file in the folder of the assembly holding
		/// BootstrapperMetadata, which is where these tests then load it from with Load(null).
		/// </summary>
		private static void WriteMetadata(string content)
		{
			var folder = Path.GetDirectoryName(typeof(BootstrapperMetadata).Assembly.Location);
			File.WriteAllText(Path.Combine(folder, "BootstrapperApplicationData.xml"),
			                  "<BootstrapperApplicationData xmlns=\"http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData\">" + content + "</BootstrapperApplicationData>");
		}

		private const string BundleProperties = "<WixBundleProperties DisplayName=\"Sample Setup\" LogPathVariable=\"WixBundleLog\" />";

		[Fact]
		public void Load_ReadsBundleNameAndPackagesById()
		{
			WriteMetadata(BundleProperties +
			              "<WixPackageProperties Package=\"Core\" DisplayName=\"Core\" PackageType=\"Msi\" Vital=\"yes\" Version=\"15.1.2\" />" +
			              "<WixPackageProperties Package=\"Prerequisite\" PackageType=\"Exe\" Vital=\"no\" />");

			var metadata = BootstrapperMetadata.Load(null);

			Assert.Equal("Sample Setup", metadata.Name);
			var core = metadata.GetPackageOrDefault("Core");
			Assert.Equal(PackageType.MsiPackage, core.Type);
			Assert.True(core.IsVital);
			Assert.Equal(new Version(15, 1, 2), core.Version);
			var prerequisite = metadata.GetPackageOrDefault("Prerequisite");
			Assert.Equal(PackageType.ExePackage, prerequisite.Type);
			Assert.False(prerequisite.IsVital);
			// The Prerequisite package has no Version attribute, so its version must be an empty
			// Version (0.0) rather than null.
			Assert.Equal(new Version(), prerequisite.Version);
			Assert.Null(metadata.GetPackageOrDefault("Unknown"));
		}

		[Fact]
		public void Load_WithoutBundlePropertiesOrPackageType_Fails()
		{
			WriteMetadata("<WixPackageProperties Package=\"Core\" PackageType=\"Msi\" Vital=\"yes\" />");
			Assert.Throws<InvalidOperationException>(() => BootstrapperMetadata.Load(null));

			// Second case: the bundle properties are present but PackageType is missing, which
			// must also throw.
			WriteMetadata(BundleProperties + "<WixPackageProperties Package=\"Core\" Vital=\"yes\" />");
			Assert.Throws<InvalidOperationException>(() => BootstrapperMetadata.Load(null));
		}
	}
}
