/*
 * Screen-change message for a navigation setup screen. It carries a canceled flag and an optional
 * result holding navigation data and an optional note-taking collection order.
 */
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Messaging;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Plugins;

public abstract class NavigationSetupMessage<T> : ScreenChangeMessage<T>, INavigationSetupMessage
	where T : ViewModelBase, IScreenViewModel
{
	protected NavigationSetupMessage() : base(ViewContext.None) { }

	protected NavigationSetupMessage(Uri uri) : base(uri) { }

	public bool Canceled { get; set; }

	public NavigationSetupResult? Result { get; set; }
}

public record NavigationSetupResult(NavigationData NavigationData,
	NoteTakingCollectionOrder? NoteTakingCollectionOrder);
