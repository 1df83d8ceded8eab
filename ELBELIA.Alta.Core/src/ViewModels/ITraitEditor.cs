using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// An interface for a trait editor view model.
/// </summary>
public interface ITraitEditor
{
	/// <summary>
	/// Gets the string value.
	/// </summary>
	string StringValue { get; set; }

	/// <summary>
	/// Gets the associated <see cref="ELBELIA.Alta.Map.Trait"/>.
	/// </summary>
	Trait Trait { get; }
}
