/*
 * Requests the screen for creating a new map for a user account, optionally under a parent map.
 */
using System;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public partial class NewMapCreateMessage : NewMapSubScreenMessage<NewMapCreateViewModel>, IRoutableScreenRequest
{
    public new string RouteName { get; } = "NewMapCreate";

    public NewMapCreateMessage(UserAccount userAccount)
        : base(userAccount)
    {
    }

    public NewMapCreateMessage(SystemMapInfo parentMap, UserAccount userAccount)
        : base(userAccount)
    {
        // A parent map is required here; ParentMap is null only with the other constructors.
        ParentMap = parentMap ?? throw new ArgumentNullException(nameof(parentMap));
    }

    public SystemMapInfo ParentMap { get; }
}
