using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

/// <summary>
/// A view model for displaying information about a plugin.
/// </summary>
/// <seealso cref="ScreenViewModel{TMessage}"/>
[Injectable(InjectAs.Transient)]
public sealed class AboutPluginViewModel : ScreenViewModel<AboutPluginMessage>
{
    /// <summary>Gets the plugin view model.</summary>
    public PluginViewModel Plugin { get; private set; } = null!;

    /// <inheritdoc />
    public override async Task OnAppeared(AboutPluginMessage message)
    {
        await base.OnAppeared(message);
        // Plugin stays null until the screen has appeared, and a message created from a uri
        // carries no Plugin, so bindings must tolerate null.
        Plugin = message.Plugin;
    }
}
