using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Mvvm;

/// <summary>
/// Responsible for creating ViewModels within the application.
/// </summary>
public interface IViewModelFactory
{
	/// <summary>
	/// Create a new ViewModel.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <returns></returns>
	T CreateViewModel<T>() where T : IViewModel;

	/// <summary>
	/// Create a new ViewModel by type.
	/// </summary>
	/// <param name="viewModelType"></param>
	/// <returns></returns>
	IViewModel CreateViewModel(Type viewModelType);
}
