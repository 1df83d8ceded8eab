/*
 * Describes one node of a setting panel tree: name and display name, child items with a
 * HasChildren flag, buttons, visibility and an optional view. OnSelected is an asynchronous hook
 * returning a ValueTask.
 */
using DorneBex.Wpf.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Setup
{
    public interface ISettingPanelItem : IDisposable
    {
        IReadOnlyList<IconButtonViewModel> Buttons { get; }
        IReadOnlyList<ISettingPanelItem> Children { get; }
        string Name { get; }
        string DisplayName { get; }
        bool HasChildren { get; }
        bool IsVisible { get; }
        public object? View { get; }

        ValueTask OnSelected();
    }
}
