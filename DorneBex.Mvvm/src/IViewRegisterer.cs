namespace DorneBex.Mvvm;

/// <summary>
/// For a ViewHost to associate Views with ViewModels container-wide.
/// </summary>
public interface IViewRegisterer
{
	/// <summary>
	/// Call to register ViewModels.
	/// </summary>
	void RegisterViews(IViewFactory viewFactory);
}
