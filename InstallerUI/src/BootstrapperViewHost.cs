/*
 * Gives ViewHost the installer's factory, presenter, locator and logger, and passes true as
 * ViewHost's last constructor argument; it adds no members.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace InstallerUI;

[Injectable(InjectAs.Singleton)]
[Injectable<IViewHost>(InjectAs.ForwardSingleton)]
[method: Inject]
public class BootstrapperViewHost( 
        IViewFactory factory, 
        IViewPresenter presenter,
        IViewModelLocator locator,
        ILogger<BootstrapperViewHost> logger 
    ) :
    ViewHost(factory, presenter, locator, logger, true)
{
}
