using DorneBex.Mvvm.ViewModel;
using System.Runtime.CompilerServices;

namespace DorneBex.Mvvm;

/// <summary>
/// Responsible for fetching or creating ViewModels.
/// </summary>
public interface IViewModelLocator
{
	/// <summary>
	/// Get the view context for a ViewModel.
	/// </summary>
	/// <param name="viewModel"></param>
	/// <returns></returns>
	ViewContext GetViewContext(IDisposable viewModel);

	/// <summary>
	/// Find a ViewModel assignable (or equal) to the Type provided. If it's not found a new instance
	/// will be created, unless a specific ViewModel has been registered with a creator function.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="context"></param>
	/// <param name="newInstance"></param>
	/// <param name="onCreateAction"></param>
	/// <returns></returns>
	T GetViewModel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext>? onCreateAction = null) where T : IDisposable;

	/// <summary>
	/// Find a ViewModel based on type, and if newInstance is true create one.
	/// </summary>
	/// <param name="viewModelType"></param>
	/// <param name="context"></param>
	/// <param name="newInstance"></param>
	/// <param name="onCreateAction"></param>
	/// <returns></returns>
	IViewModel GetViewModel(Type viewModelType, ViewContext context, bool newInstance = true, Func<IDisposable, ViewContext>? onCreateAction = null);
}
