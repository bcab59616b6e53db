/*
 * The Burn package kinds: EXE, MSI, MSP or MSU.
 */
namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    public enum PackageType
    {
        ExePackage,
        MsiPackage,
        MspPackage,
        MsuPackage
    }
}
