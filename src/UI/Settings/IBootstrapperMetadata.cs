namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// The bundle's name, log file and packages as the bundle describes them.
    /// </summary>
    public interface IBootstrapperMetadata
    {
        string Name { get; }

        string LogFileName { get; }

        /// <summary>
        /// Returns null for an id that the bundle does not hold.
        /// </summary>
        Package? GetPackageOrDefault(string id);
    }
}
