using System.Reflection;
using System.Text;

namespace DorneBex.Mvvm
{
    /// <inheritdoc cref="IAssemblyInfo" />
    public record AssemblyInformation : IAssemblyInfo
    {
        private const string CompanyWebsiteUrlMetadataKeyName = "CompanyWebsiteUrl";

        private readonly string _version;
        private readonly Version _versionMajorMinor;
        private readonly string _company;
        private readonly string _description;
        private readonly string _copyright;
        private readonly string _title;
        private readonly string _companyWebsite;

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyInformation"/> record.
        /// </summary>
        /// <param name="sourceAssemblyType">
        /// A type that will otherwise be referenced for assembly information throughout an application. It is wise to pass
        /// the most prominent point of assembly information in an application, such as <see cref="App"/>.
        /// </param>
        public AssemblyInformation(Type sourceAssemblyType)
        {
            var assembly = sourceAssemblyType.Assembly;
            // Every attribute lookup yields null when the attribute is absent, so each string
            // property may be null despite its non-nullable type.
            _version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            _versionMajorMinor = assembly.GetMajorMinorVersion();
            _company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            _description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
            _copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
            _title = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            // The metadata key is compared ignoring case, and only the first matching attribute
            // counts if several are present.
            _companyWebsite = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => CompanyWebsiteUrlMetadataKeyName.Equals(a.Key, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        /// <inheritdoc />
        public string Version => _version;

        /// <inheritdoc />
        public Version VersionMajorMinor => _versionMajorMinor;

        /// <inheritdoc />
        public string Company => _company;

        /// <inheritdoc />
        public string Description => _description;

        /// <inheritdoc />
        public string Copyright => _copyright;

        /// <inheritdoc />
        public string Title => _title;

        /// <inheritdoc />
        public string CompanyWebsite => _companyWebsite;

        /// <inheritdoc />
        public override string ToString()
        {
            // This mirrors the record's generated format, "AssemblyInformation { Version = ...,
            // ... }". PrintMembers returns true only when it wrote a member, so the space before
            // the closing brace appears only then.
            var builder = new StringBuilder();
            _ = builder.Append(nameof(AssemblyInformation));
            _ = builder.Append(" { ");
            if (PrintMembers(builder))
            {
                _ = builder.Append(' ');
            }

            _ = builder.Append('}');
            return builder.ToString();
        }
    }
}
