/*
 * The kind of run the bootstrapper reports: install, repair or upgrade.
 */
namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    public enum InstallationType
    {
        Install,
        Repair,
        Upgrade
    }
}
