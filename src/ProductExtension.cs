/*
 * Adds a lookup of where a component of an installed Windows Installer product is located.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace Brarebex.NoSpamProxy.Setup
{
	public static class ProductExtension
	{
		/// <summary>
		/// The component GUID is passed in braced "B" form. Any state other than Local returns
		/// false with a null path.
		/// </summary>
		public static bool TryGetComponentPath(this ProductInstallation product, System.Guid componentId, out string path)
		{
			var component = new ComponentInstallation(componentId.ToString("B"), product.ProductCode);
			path = null;
			if (component.State != InstallState.Local)
			{
				return false;
			}

			path = component.Path;
			return true;
		}
	}
}
