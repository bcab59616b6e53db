/*
 * Binds Windows Installer functions in msi.dll with Unicode marshalling, returning their codes as
 * MsiError or MsiInstallState.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	internal static class MsiInterop
	{
		/// <summary>
		/// Called with index 0, 1, 2 and on until NoMoreItems; the buffer must hold a product code
		/// GUID.
		/// </summary>
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		public static extern MsiError MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

		/// <summary>
		/// valueLength carries the buffer's capacity in and the value's length out; MoreData means
		/// the buffer was too small.
		/// </summary>
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		public static extern MsiError MsiGetProductInfo(string productCode, string property, StringBuilder value, ref uint valueLength);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		public static extern MsiInstallState MsiQueryProductState(string productCode);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		public static extern MsiInstallState MsiGetComponentPath(string productCode, string componentId, StringBuilder path, ref uint pathLength);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		public static extern MsiInstallState MsiQueryFeatureState(string productCode, string feature);
	}
}
