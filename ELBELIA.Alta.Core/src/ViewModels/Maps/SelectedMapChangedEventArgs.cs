/*
 * Event data for a single map selection change. Changed compares by reference, so two equal but
 * distinct objects count as a change and two nulls do not.
 */
using System;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.ViewModels.Maps;

public class SelectedMapChangedEventArgs(MapInfoViewModel? oldSelectedItem, MapInfoViewModel? selectedItem) : EventArgs
{
	public bool Changed => !ReferenceEquals(NewSelectedItem, OldSelectedItem);
	public MapInfoViewModel? NewSelectedItem { get; set; } = selectedItem;
	public MapInfoViewModel? OldSelectedItem { get; set; } = oldSelectedItem;
}
