/*
 * Extends a setting panel provider with buttons, an optional icon, visibility and an integer Order
 * for placing it among other providers.
 */
using System;
using System.Collections.Generic;
using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Alta.Setup
{
    public interface IOrderedSettingPanelProvider : ISettingPanelProvider, IDisposable
    {
        IReadOnlyList<IconButtonViewModel> Buttons { get; }
        object? Icon { get; }
        bool IsVisible { get; }
        int Order { get; }
    }
}
