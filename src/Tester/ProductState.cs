/*
 * Whether a product is installed; the default value is None.
 */
namespace Brarebex.NoSpamProxy.Setup.Tester
{
	public enum ProductState
	{
		None,
		Installed
	}
}
