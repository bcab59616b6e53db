using System;
using System.Collections.Generic;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// An installed product that a package of this bundle replaces, with the features that are
    /// installed locally.
    /// </summary>
    public class MajorUpgradeDetectedEventArgs : EventArgs
    {
        public MajorUpgradeDetectedEventArgs(string packageId, string productCode, IReadOnlyCollection<string> features)
        {
            PackageId = packageId;
            ProductCode = productCode;
            Features = features;
        }

        public string PackageId { get; }

        public string ProductCode { get; }

        public IReadOnlyCollection<string> Features { get; }
    }
}
