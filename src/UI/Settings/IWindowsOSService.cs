/*
 * A service contract with no members, implemented by WindowsOSService.
 */
namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    public interface IWindowsOSService
    {
    }
}
