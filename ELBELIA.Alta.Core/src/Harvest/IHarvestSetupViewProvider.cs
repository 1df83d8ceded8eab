using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Alta.Harvest
{
    /// <summary>
    /// One page of the harvest setup flow; the host shows its Buttons and Caption and uses IsValid
    /// to allow moving on.
    /// </summary>
    public interface IHarvestSetupViewProvider
    {
        /// <summary>
        /// Buttons shown in the setup page for this provider.
        /// </summary>
        IReadOnlyList<IconButtonViewModel> Buttons { get; }

        /// <summary>
        /// Title shown for this setup page.
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// Raise ValidityChanged whenever this value changes so the host updates its controls.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Returns false to keep the user on this page when they try to go back.
        /// </summary>
        bool CanGoBack();

        /// <summary>
        /// Builds the view for the provider.
        /// </summary>
        /// <returns>An awaitable task.</returns>
        Task<IView> BuildView();

        /// <summary>
        /// The action taken when moving the this harvest setup provider is next.
        /// </summary>
        /// <param name="setupAction">The type of button that was pressed.</param>
        /// <returns>An awaitable task.</returns>
        ValueTask OnMoveNext(HarvestSetupAction setupAction);

        /// <summary>
        /// The action taken when moving the this harvest setup provider is previous.
        /// </summary>
        /// <param name="args">Args from the button that was pressed.</param>
        void OnMovePrevious(HarvestSetupAction args);

        /// <summary>
        /// Raised when IsValid changes.
        /// </summary>
        event EventHandler ValidityChanged;
    }
}
