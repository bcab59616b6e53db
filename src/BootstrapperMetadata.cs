/*
 * Reads the bundle metadata XML beside the executing assembly and exposes the bundle display name,
 * the log file path and a lookup of packages by id. Loading is eager, in the private constructor
 * reached through Load. XPath queries use the prefix "p" bound to the WiX data namespace, and each
 * package properties element becomes a Package keyed by its identifier. The log file name is not
 * cached: each read takes the engine string variable whose name was read from the bundle
 * properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Package = Brarebex.NoSpamProxy.Setup.UI.Settings.Package;
using PackageType = Brarebex.NoSpamProxy.Setup.UI.Settings.PackageType;
using Engine = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine;

namespace Brarebex.NoSpamProxy.Setup
{
	public class BootstrapperMetadata : Brarebex.NoSpamProxy.Setup.UI.Settings.IBootstrapperMetadata
	{
		private readonly Engine _Engine;
		private readonly Dictionary<string, Package> _Packages;
		private readonly string _LogVariable;

		private const string DefaultFileName = "BootstrapperApplicationData.xml";
		private const string XmlNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

		public static BootstrapperMetadata Load(Engine engine)
		{
			return new BootstrapperMetadata(engine);
		}

		private BootstrapperMetadata(Engine engine)
		{
			_Engine = engine;

			// The file name and location are fixed, so a missing file makes loading throw. The
			// stream is closed once the document has been parsed.
			using (var metadataStream = File.OpenRead(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DefaultFileName)))
			{
				var document = new XPathDocument(metadataStream);
				var navigator = document.CreateNavigator();
				var namespaceManager = new XmlNamespaceManager(navigator.NameTable);

				namespaceManager.AddNamespace("p", XmlNamespace);

				var bundleProperties = navigator.SelectSingleNode("/p:BootstrapperApplicationData/p:WixBundleProperties", namespaceManager);

				// Only a missing WixBundleProperties element aborts loading. A missing DisplayName
				// or LogPathVariable attribute just leaves null.
				if (bundleProperties == null)
				{
					throw new InvalidOperationException("Failed to select bundle information");
				}
				
				Name = GetAttribute(bundleProperties, "DisplayName");
				_LogVariable = GetAttribute(bundleProperties, "LogPathVariable");

				// ToDictionary enumerates the lazy parser right away and throws if two packages
				// share an id.
				_Packages = ParsePackagesFromXml(navigator).ToDictionary(e => e.Id);
			}
		}

		private static IEnumerable<Package> ParsePackagesFromXml(XPathNavigator root)
		{
			// A new namespace manager is needed because only the navigator is passed in, and the
			// prefix must be bound again on its name table.
			var namespaceManager = new XmlNamespaceManager(root.NameTable);
			namespaceManager.AddNamespace("p", XmlNamespace);

			var packageProperties = root.Select("/p:BootstrapperApplicationData/p:WixPackageProperties", namespaceManager);

			foreach (XPathNavigator packageProperty in packageProperties)
			{
				// Id, package type and the vital flag are required and throw when absent. Name and
				// description may be null.
				var packageId = GetAttribute(packageProperty, "Package") ?? throw new InvalidOperationException("Failed to get package identifier for package");
				var packageName = GetAttribute(packageProperty, "DisplayName");
				var packageDescription = GetAttribute(packageProperty, "Description");
				var packageType = GetPackageTypeAttribute(packageProperty, "PackageType") ?? throw new InvalidOperationException("Failed to get package type for package");
				var packageIsVital = GetYesNoAttribute(packageProperty, "Vital") ?? throw new InvalidOperationException("Failed to get 'vital' settings for package");
				// A missing or unparsable Version attribute falls back to 0.0 instead of failing.
				if (!Version.TryParse(GetAttribute(packageProperty, "Version"), out var packageVersion))
				{
					packageVersion = new Version();
				}

				yield return new Package(packageId, packageName, packageDescription, packageType, packageVersion, packageIsVital);
			}
		}

		private static string GetAttribute(XPathNavigator node, string attributeName)
		{
			return node.SelectSingleNode("@" + attributeName)?.Value;
		}

		private static bool? GetYesNoAttribute(XPathNavigator node, string attributeName)
		{
			// Only exactly "yes" gives true, so "Yes" or "no" give false. A missing attribute
			// gives null, which the caller treats as an error.
			return GetAttribute(node, attributeName)?.Equals("yes", StringComparison.InvariantCulture);
		}

		private static PackageType? GetPackageTypeAttribute(XPathNavigator node, string attributeName)
		{
			// Matching ignores case, so "MSI" maps to MsiPackage. An unknown type gives null and
			// makes the parser throw.
			return GetAttribute(node, attributeName)?.ToLowerInvariant() switch
			{
				"exe" => PackageType.ExePackage,
				"msi" => PackageType.MsiPackage,
				"msp" => PackageType.MspPackage,
				"msu" => PackageType.MsuPackage,
				_ => (PackageType?) null
			};
		}

		public string Name { get; }

		public string LogFileName => _Engine.StringVariables[_LogVariable];

		/// <summary>
		/// An unknown id yields default(Package) instead of throwing.
		/// </summary>
		public Package? GetPackageOrDefault(string id)
		{
			return _Packages.TryGetValue(id, out var package) ? package : default(Package);
		}
	}
}
