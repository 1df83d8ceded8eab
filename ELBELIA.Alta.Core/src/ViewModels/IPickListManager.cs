using System.Collections.Generic;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// An interface for an object that aggregates pick lists.
/// </summary>
public interface IPickListManager
{
	/// <summary>
	/// An aggregate list of <see cref="PickListValueViewModel"/>s for all pick lists on the device.
	/// </summary>
	IReadOnlyList<PickListValueViewModel> PickListValues { get; }

	/// <summary>
	/// Removes the <see cref="PickListValueViewModel"/> from the manager and the backing store.
	/// </summary>
	/// <param name="pickListValueViewModel">The item to remove.</param>
	void RemovePickListItem(PickListValueViewModel pickListValueViewModel);
}
