using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Mvvm;

/// <summary>
/// Core interface for visuals to be displayed to the user.
/// </summary>
public interface IView
{
	/// <summary>
	/// This is the ViewModel currently bound to the view.
	/// </summary>
	IViewModel ViewModel { get; }

	/// <summary>
	/// This attaches a ViewModel as the view's data source.
	/// </summary>
	void BindViewModel(IViewModel viewModel);
}

/// <summary>
/// Core interface for visuals to be displayed to the user.
/// </summary>
public interface IView<T> : IView where T : IViewModel
{
	/// <summary>
	/// This hides the non-generic ViewModel with the typed one, so both must return the same
	/// instance.
	/// </summary>
	new T ViewModel { get; }

	/// <summary>
	/// This is the typed form of binding, which avoids a cast.
	/// </summary>
	void BindViewModel(T viewModel);
}
