/*
 * A named navigation service that creates navigators from NavigationData, a map context and the
 * application's services. It also turns serialized text back into NavigationData, returns its
 * current data, and supplies a setup message for either a new setup or a relocation.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface INavigationServiceProvider : IDisposable
{
    string DisplayName { get; }

    string Name { get; }

    Task<INavigator> CreateNavigator(Navigation.NavigationData navigationData, MapProjectContext mapContext, IServiceProvider applicationServices);

    Navigation.NavigationData DeserializeNavigationData(string serializedNavigationData);

    Navigation.NavigationData GetCurrentNavigationData();

    INavigationSetupMessage GetSetupMessage(bool isRelocation);
}

/// <summary>
/// The facade adds a navigation order to the plugin registry service facade.
/// </summary>
public interface INavigationServiceProviderFacade : IPluginRegistryServiceFacade<INavigationServiceProvider>
{
    NavigationOrder NavigationOrder { get; }
}

/// <summary>
/// The setup message has a read-only cancel flag and a settable result.
/// </summary>
public interface INavigationSetupMessage : IScreenChangeMessage
{
    bool Canceled { get; }

    NavigationSetupResult Result { get; set; }
}
