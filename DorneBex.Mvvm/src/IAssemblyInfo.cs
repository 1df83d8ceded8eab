namespace DorneBex.Mvvm;

/// <summary>
/// Provides version information for the an application.
/// </summary>
public interface IAssemblyInfo
{
	/// <summary>
	/// The current version.
	/// </summary>
	string Version { get; }

	/// <summary>
	/// The current version by major and minor numeric values.
	/// </summary>
	Version VersionMajorMinor { get; }

	/// <summary>
	/// Name of the company.
	/// </summary>
	string Company { get; }

	/// <summary>
	/// The name of the application.
	/// </summary>
	string Description { get; }

	/// <summary>
	/// The application's copyright.
	/// </summary>
	string Copyright { get; }

	/// <summary>
	/// The application's title.
	/// </summary>
	string Title { get; }

	/// <summary>
	/// Public web address of the company.
	/// </summary>
	string CompanyWebsite { get; }
}
