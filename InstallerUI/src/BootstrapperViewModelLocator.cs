/*
 * Makes ViewModelLocator available as an injectable singleton over the given view model factory
 * and logger, with no behaviour of its own.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace InstallerUI;

[Injectable(InjectAs.Singleton)]
[Injectable<IViewModelLocator>(InjectAs.ForwardSingleton)]
[method: Inject]
public class BootstrapperViewModelLocator( 
        IViewModelFactory viewModelFactory,
        ILogger<BootstrapperViewModelLocator> logger
    ) : 
    ViewModelLocator(viewModelFactory, logger)
{
}
