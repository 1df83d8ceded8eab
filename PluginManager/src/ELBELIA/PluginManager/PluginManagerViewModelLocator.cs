/*
 * Exposes the library's ViewModelLocator as one shared instance, also resolvable as
 * IViewModelLocator, built from the injected view model factory and a logger typed to this class.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.PluginManager
{
    [Injectable( InjectAs.Singleton )]
    [Injectable<IViewModelLocator>( InjectAs.ForwardSingleton )]
    public class PluginManagerViewModelLocator : ViewModelLocator
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public PluginManagerViewModelLocator( IViewModelFactory viewModelFactory, ILogger<PluginManagerViewModelLocator> logger )
            : base( viewModelFactory, logger )
        {
        }

        #endregion
    }
}
