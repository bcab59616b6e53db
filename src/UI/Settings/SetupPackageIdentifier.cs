namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// Burn package ids of the bundle that the setup treats specially.
    /// </summary>
    public static class SetupPackageIdentifier
    {
        public const string WebPortal = "WebPortal";

        public const string LegacyCoreSetup = "LegacyCoreSetup";
    }
}
