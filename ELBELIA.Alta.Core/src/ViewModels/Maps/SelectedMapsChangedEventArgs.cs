/*
 * Event data holding the previous and new sets of selected maps; either may be null, and no change
 * check is offered.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.ViewModels.Maps;

public class SelectedMapsChangedEventArgs(IEnumerable<MapInfoViewModel>? oldSelectedItems, IEnumerable<MapInfoViewModel>? selectedItems) : EventArgs
{
	public IEnumerable<MapInfoViewModel>? NewSelectedItems { get; set; } = selectedItems;
	public IEnumerable<MapInfoViewModel>? OldSelectedItems { get; set; } = oldSelectedItems;
}
