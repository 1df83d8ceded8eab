using System.Collections.Generic;
using System.Xml.Linq;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;

namespace InstallerUI.Engine
{
    /// <summary>
    /// Represents a feature within a package, Wix has no such support.
    /// MsiFeature element has an ID located on the /_Feature/Feature column of the msi. This value should be modified with InstallShield visual studio editor
    /// </summary>
    public class PackageFeature
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="xElement">The xml element that describes the feature</param>
        public PackageFeature(XElement xElement)
        {
            // Every attribute is optional; a missing one leaves the property null or zero.
            PackageId = xElement.Attribute("Package")?.Value;
            FeatureId = xElement.Attribute("Feature")?.Value;
            DisplayName = xElement.Attribute("Title")?.Value;
            Description = xElement.Attribute("Description")?.Value;
            ParentFeatureId = xElement.Attribute("Parent")?.Value;

            // A missing or non-numeric size leaves Size at 0 without failing.
            if (int.TryParse(xElement.Attribute("Size")?.Value, out var size))
            {
                Size = size;
            }

            // The raw integer is kept as flags, so undefined bits survive; a missing or bad value
            // leaves no flags set.
            if (int.TryParse(xElement.Attribute("Attributes")?.Value, out var attributes))
            {
                Attributes = (FeatureAttributes)System.Enum.ToObject(typeof(FeatureAttributes), attributes);
            }


            // Starts empty; Package, Parent and child features are linked after construction.
            Features = new List<PackageFeature>();
        }

        /// <summary>
        /// The attributes of this feature (required)
        /// </summary>
        public FeatureAttributes Attributes { get; }

        /// <summary>
        /// The state of this feature # <see cref="FeatureState"/> (required)
        /// </summary>
        public FeatureState CurrentState { get; set; }

        /// <summary>
        /// The description of this feature
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// The name of this feature
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// The identifier of this feature
        /// </summary>
        public string FeatureId { get; }

        /// <summary>
        /// Subfeatures
        /// </summary>
        public IList<PackageFeature> Features { get; private set; }

        /// <summary>
        /// The package that holds this feature
        /// </summary>
        public Package Package { get; internal set; }

        /// <summary>
        /// Package identifier containing this feature
        /// </summary>
        public string PackageId { get; }

        /// <summary>
        /// The parent feature
        /// </summary>
        public PackageFeature Parent { get; internal set; }

        /// <summary>
        /// The parent feature identifier
        /// </summary>
        public string ParentFeatureId { get; }

        /// <summary>
        /// The feature state to be set
        /// </summary>
        public FeatureState RequestedInstallState { get; set; }

        /// <summary>
        /// The installed size of this feature (required)
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Default object representation for debugging purposes
        /// </summary>
        /// <returns>String representation of this object</returns>
        public override string ToString() => string.Format(
            "Attributes: {0}, CurrentState: {1}, Description: {2}, DisplayName: {3}, FeatureId: {4}, Package: {5}, PackageId: {6}, Parent: {7}, Size: {8}, RequestedInstallState: {9}, ParentFeatureId: {10}",
            Attributes, CurrentState, Description, DisplayName, FeatureId, Package, PackageId, Parent, Size, RequestedInstallState, ParentFeatureId);
    }
}
