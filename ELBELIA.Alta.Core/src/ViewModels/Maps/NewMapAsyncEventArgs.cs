/*
 * Event data listing newly created map projects and sub-maps, each sub-map paired with its
 * project. Any list a constructor doesn't set stays empty rather than null, so handlers can
 * enumerate both without checks. RefreshAllMaps is set separately from the constructors.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.ViewModels.Maps;

public class NewMapAsyncEventArgs : AsyncEventArgs
{
	public IReadOnlyList<MapProjectIdentifier> NewMapProjectIdentifiers { get; } = [];
	public IReadOnlyList<(MapProjectIdentifier MapProjectIdentifier, SubMapIdentifier SubMapIdentifier)> NewSubMapIdentifiers { get; } = [];

	public NewMapAsyncEventArgs()
	{
	}

	public bool RefreshAllMaps { get; set; }

	public NewMapAsyncEventArgs(IReadOnlyList<MapProjectIdentifier> newMapProjectIdentifiers, IReadOnlyList<(MapProjectIdentifier MapProjectIdentifier, SubMapIdentifier SubMapIdentifier)> newSubMapIdentifiers)
	{
		NewMapProjectIdentifiers = newMapProjectIdentifiers;
		NewSubMapIdentifiers = newSubMapIdentifiers;
	}

	public NewMapAsyncEventArgs(IReadOnlyList<MapProjectIdentifier> newMapProjectIdentifiers)
	{
		NewMapProjectIdentifiers = newMapProjectIdentifiers;
	}

	public NewMapAsyncEventArgs(IReadOnlyList<(MapProjectIdentifier MapProjectIdentifier, SubMapIdentifier SubMapIdentifier)> newSubMapIdentifiers)
	{
		NewSubMapIdentifiers = newSubMapIdentifiers;
	}
}
