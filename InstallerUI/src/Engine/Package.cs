using System.Collections.Generic;
using System.Xml.Linq;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.Engine
{
    /// <summary>
    /// Representation of a package.
    /// </summary>
    public class Package
    {
        /// <summary>
        /// The package identifier is read from the attribute named "Package".
        /// </summary>
        private const string PackageAttribute = "Package";

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="xElement">Xml package node for this package</param>
        public Package(XElement xElement)
        {
            // Every attribute read here must exist; a missing one throws a NullReferenceException.
            Id = xElement.Attribute(PackageAttribute).Value;
            DisplayName = xElement.Attribute("DisplayName").Value;

            // Only "yes", in any letter case, counts as true; any other value gives false.
            Vital = "yes".Equals(xElement.Attribute("Vital").Value, System.StringComparison.OrdinalIgnoreCase);
            Permanent = "yes".Equals(xElement.Attribute("Permanent").Value, System.StringComparison.OrdinalIgnoreCase);
            Compressed = "yes".Equals(xElement.Attribute("Compressed").Value, System.StringComparison.OrdinalIgnoreCase);

            // Sizes must be plain integers within int range; anything else throws and stops
            // construction.
            DownloadSize = int.Parse(xElement.Attribute("DownloadSize").Value);
            PackageSize = int.Parse(xElement.Attribute("PackageSize").Value);
            InstalledSize = int.Parse(xElement.Attribute("InstalledSize").Value);

            PackageType = xElement.Attribute("PackageType").Value;

            // Starts empty; features are attached after construction.
            Features = new List<PackageFeature>();
        }

        /// <summary>
        /// Defines whether this package is included in the bundle
        /// </summary>
        public bool Compressed { get; }

        /// <summary>
        /// Current package state <see cref="PackageState"/>
        /// </summary>
        public PackageState CurrentState { get; set; }

        /// <summary>
        /// Display name of this package
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Download size of this package
        /// </summary>
        public int DownloadSize { get; }

        /// <summary>
        /// The list of features for this particular package
        /// </summary>
        public IList<PackageFeature> Features { get; private set; }

        /// <summary>
        /// Identifier of this package
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The size after installation
        /// </summary>
        public int InstalledSize { get; }

        /// <summary>
        /// Internal Use
        /// </summary>
        public bool IsPrerequisite { get; set; }

        /// <summary>
        /// The download size is the size of the bundle and prerequisites.
        /// Used internally
        /// </summary>
        public int PackageSize { get; }

        /// <summary>
        /// Defines how this package type (MSI, EXE, MSP)
        /// </summary>
        public string PackageType { get; }

        /// <summary>
        /// Defines whether this package is managed by Wix or an external uninstaller, this property defines this.
        /// </summary>
        public bool Permanent { get; }

        /// <summary>
        /// Request state to be set <see cref="RequestState"/>
        /// </summary>
        public RequestState RequestedInstallState { get; set; }

        /// <summary>
        /// Defines whether this package should be installed or not
        /// </summary>
        public bool Vital { get; }

        /// <summary>
        /// Prints all properties delimited by a comma
        /// </summary>
        /// <returns>A string representing this object</returns>
        public override string ToString() => string.Format(
            "Compressed: {0}, CurrentState: {1}, DisplayName: {2}, DownloadSize: {3}, Id: {4}, InstalledSize: {5}, IsPrerequisite: {6}, PackageSize: {7}, PackageType: {8}, Permanent: {9}, RequestedInstallState: {10}, Vital: {11}",
            Compressed, CurrentState, DisplayName, DownloadSize, Id, InstalledSize, IsPrerequisite, PackageSize, PackageType, Permanent,
            RequestedInstallState, Vital);
    }
}
