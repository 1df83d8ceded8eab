/*
 * Parses the bootstrapper application data XML into a model of the bundle: its identity and flags,
 * its packages split into bundle and prerequisite lists, and a feature tree linked to those
 * packages. The constructor rejects null or empty text, selects the namespaced root element and
 * then calls ParsePackageInfo, which fills every list. Version is set only after parsing.
 * Detection code later writes Installed, Operation and package and feature states into this model,
 * finding targets through FindPackage and FindFeature.
 */
using System.Xml.Linq;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;

namespace InstallerUI.Engine;
/// <summary>
/// Information about the bundle being displayed.
/// </summary>
public class Bundle
{
    public List<PackageFeature> AllFeatures { get; private set; } = [];
    /// <summary>
    /// Built anew on each read from the prerequisite list followed by the bundle list; Union drops
    /// items that its default equality treats as duplicates.
    /// </summary>
    public IList<Package> AllPackages => [.. PrerequisitePackages.Union(BundlePackages)];
    public XElement ApplicationDataXml { get; }
    public IList<Package> BundlePackages { get; private set; } = [];
    public string DisplayName { get; private set; } = default!;
    public Guid Id { get; private set; }
    public bool Installed { get; set; }
    public RelatedOperation Operation { get; set; }
    /// <summary>
    /// Features the UI may leave absent, meaning those without the UIDisallowAbsent flag; evaluated
    /// on each read over every feature, child features included.
    /// </summary>
    public IList<PackageFeature> OptionalFeatures => [.. AllFeatures.Where(f => !f.Attributes.HasFlag(FeatureAttributes.UIDisallowAbsent))];
    public bool PerMachine { get; private set; }
    public IList<Package> PrerequisitePackages { get; private set; } = [];
    public IList<PrerequisitePackageInformation> PrerequisitesInfo { get; private set; } = [];
    public bool RequiresManualUninstall { get; set; }
    public Guid UpgradeCode { get; private set; }
    public string Version { get; }

    protected bool Compressed { get; private set; }

    public Bundle(string xml, string version)
    {
        if (string.IsNullOrEmpty(xml))
        {
            throw new ArgumentNullException(nameof(xml), "The application data xml was null.");
        }

        var xDocument = XDocument.Parse(xml);
        // The root must be the BootstrapperApplicationData element in the WiX namespace, because
        // ParsePackageInfo reads every node relative to it.
        ApplicationDataXml = xDocument.Element(_applicationDataNamespace + BootstrapperApplicationDataNode)!;

        ParsePackageInfo();

        Version = version;
    }

    public PackageFeature? FindFeature(string featureId) => AllFeatures.FirstOrDefault(f => f.FeatureId == featureId);

    /// <summary>
    /// After parsing, the two lists share no Id, so the search order does not change which package
    /// is found; returns null when no Id matches.
    /// </summary>
    public Package? FindPackage(string packageId) => BundlePackages.Union(PrerequisitePackages).FirstOrDefault(p => p.Id == packageId);

    public override string ToString() => $"{nameof(ApplicationDataXml)}: {ApplicationDataXml}, {nameof(DisplayName)}: {DisplayName}, {nameof(Id)}: {Id}, {nameof(Installed)}: {Installed}, {nameof(PerMachine)}: {PerMachine}, {nameof(UpgradeCode)}: {UpgradeCode}, {nameof(Operation)}: {Operation}, {nameof(Version)}: {Version}, {nameof(Compressed)}: {Compressed}, {nameof(AllPackages)}: {string.Join("; ", AllPackages)}, {nameof(AllFeatures)}: {string.Join("; ", AllFeatures)}";

    private const string BootstrapperApplicationDataNode = "BootstrapperApplicationData";
    private const string DisplayNameAttribute = "DisplayName";
    private const string WixBundlePropertiesNode = "WixBundleProperties";
    private const string WixMbaPrereqInformationNode = "WixMbaPrereqInformation";
    private const string WixPackageFeatureInfoNode = "WixPackageFeatureInfo";
    private const string WixPackagePropertiesNode = "WixPackageProperties";
    private readonly XNamespace _applicationDataNamespace = "http://wixtoolset.org/schemas/v4/BootstrapperApplicationData";

    /// <summary>
    /// Order matters: prerequisite info is read before the packages, bundle packages before
    /// prerequisite packages, and features are linked to their parents before root features are
    /// added to packages.
    /// </summary>
    private void ParsePackageInfo()
    {
        // Get the bundle properties
        var bundleProperties = ApplicationDataXml.Element(_applicationDataNamespace + WixBundlePropertiesNode)
            ?? throw new InvalidOperationException("The bundler properties node was not found.");

        // Set information on the bundle.
        DisplayName = bundleProperties.Attribute(DisplayNameAttribute)!.Value;
        // Any value other than a case-insensitive "yes" counts as false, and each attribute read
        // here must be present in the XML.
        Compressed = "yes".Equals(bundleProperties.Attribute("Compressed")!.Value, StringComparison.OrdinalIgnoreCase);
        PerMachine = "yes".Equals(bundleProperties.Attribute("PerMachine")!.Value, StringComparison.OrdinalIgnoreCase);
        // Id and UpgradeCode must be valid GUID text, or Guid.Parse throws a FormatException.
        Id = Guid.Parse(bundleProperties.Attribute("Id")!.Value);
        UpgradeCode = Guid.Parse(bundleProperties.Attribute("UpgradeCode")!.Value);

        // Get the prerequisites information
        var prereqsNodes = ApplicationDataXml.Descendants(_applicationDataNamespace + WixMbaPrereqInformationNode);
        PrerequisitesInfo = [.. prereqsNodes.Select(x => new PrerequisitePackageInformation(x))];

        // Get the packages.
        BundlePackages = [.. ApplicationDataXml.Descendants(_applicationDataNamespace + WixPackagePropertiesNode)
            .Select(x => new Package(x))
            .Where(pkg => PrerequisitesInfo.All(p => p.PackageId != pkg.Id && !pkg.Permanent))];
        // Every WixPackageProperties element is parsed again into new Package objects, and those
        // whose Id is not in BundlePackages become prerequisites. In the step above, a package
        // stayed a bundle package only if no prerequisite entry named it and it was not permanent.
        // With no prerequisite entries, All is true for every package, so permanent packages stay
        // too.
        PrerequisitePackages = [.. ApplicationDataXml.Descendants(_applicationDataNamespace + WixPackagePropertiesNode)
            .Select(x => new Package(x))
            .Where(pkg => BundlePackages.All(p => p.Id != pkg.Id))];
        // Marking happens after the split, so the flag is set exactly on the objects in the
        // prerequisite list.
        foreach (var package in PrerequisitePackages)
        {
            package.IsPrerequisite = true;
        }

        // Get the features
        var featureNodes = ApplicationDataXml.Descendants(_applicationDataNamespace + WixPackageFeatureInfoNode);
        AllFeatures = [.. featureNodes.Select(featureNode => new PackageFeature(featureNode))];

        // Associate features with their package.
        foreach (var feature in AllFeatures.Where(f => f.Parent is null))
        {
            // First throws InvalidOperationException when a parentless feature's PackageId matches
            // no bundle package, for example a feature that belongs to a prerequisite package.
            var pkg = BundlePackages.First(pkg => pkg.Id == feature.PackageId);
            feature.Package = pkg;
        }

        // Associate child features to their parent feature.
        foreach (var feature in AllFeatures)
        {
            // A null or empty ParentFeatureId marks a root feature; any other feature is attached
            // to the feature with the matching FeatureId, and First throws if none exists.
            if (!string.IsNullOrEmpty(feature.ParentFeatureId))
            {
                var parent = AllFeatures.First(f => f.FeatureId == feature.ParentFeatureId);
                parent.Features.Add(feature);
                feature.Parent = parent;
            }
        }

        // Add features to packages
        foreach (var feature in AllFeatures.Where(f => f.Parent is null))
        {
            // Only root features are added to a package; child features are reached through their
            // parent's Features list.
            var pkg = BundlePackages.First(pkg => pkg.Id == feature.PackageId);
            pkg.Features.Add(feature);
        }
    }

}
