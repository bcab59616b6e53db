/*
 * Implements the memberless Windows OS service contract and keeps, in a field, the settings
 * service it is constructed with.
 */
using Brarebex.NoSpamProxy.Setup.UI.Settings;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public class WindowsOSService : IWindowsOSService
    {
        private readonly ISettingsService _SettingsService;

        public WindowsOSService(ISettingsService settingsService)
        {
            _SettingsService = settingsService;
        }
    }
}
