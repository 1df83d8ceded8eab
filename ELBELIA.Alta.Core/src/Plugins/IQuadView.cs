/*
 * Describes one view that can be placed in a quad: its names, optional icon, visibility, and
 * whether only a single instance is allowed. SupportsConfiguration lets a caller test the view
 * against a harvest configuration before using it.
 */
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins
{
    public interface IQuadView : IDisposable
    {
        string DisplayName { get; }

        object? Icon { get; }

        bool IsSingleInstance { get; }

        bool IsVisible { get; set; }

        string Name { get; }

        /// <summary>
        /// Creating the view is asynchronous, and the caller supplies the view factory, view-model
        /// locator and logger factory it needs.
        /// </summary>
        Task<IView> CreateView(IViewFactory viewFactory, IViewModelLocator locator, ILoggerFactory loggerFactory);

        bool SupportsConfiguration(HarvestConfiguration harvestConfiguration);
    }
}
