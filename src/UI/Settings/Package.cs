using System;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// A package of the bundle, as listed in the bootstrapper application data.
    /// </summary>
    public class Package
    {
        public Package(string id, string name, string description, PackageType type, Version version, bool isVital)
        {
            Id = id;
            Name = name;
            Description = description;
            Type = type;
            Version = version;
            IsVital = isVital;
        }

        public string Id { get; }

        public string Name { get; }

        public string Description { get; }

        public PackageType Type { get; }

        public Version Version { get; }

        public bool IsVital { get; }
    }
}
