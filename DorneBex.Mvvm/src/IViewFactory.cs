using System.Runtime.CompilerServices;

namespace DorneBex.Mvvm;

/// <summary>
/// Responsible for creating Views and ViewModels in the application.
/// </summary>
public interface IViewFactory
{
	/// <summary>
	/// Create a new view for a ViewModel.
	/// </summary>
	/// <typeparam name="TViewModel"></typeparam>
	/// <returns></returns>
	IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable;

	/// <summary>
	/// Create a new View for a ViewModel.
	/// </summary>
	/// <param name="viewModelType"></param>
	/// <returns></returns>
	IView GetViewForViewModel(Type viewModelType);

	/// <summary>
	/// Register TViewModel as something to be instantiated when requested. TView is used for building the visuals.
	/// </summary>
	/// <typeparam name="TViewModel"></typeparam>
	/// <typeparam name="TView"></typeparam>
	void Register<TViewModel, TView>() where TViewModel : IDisposable where TView : IView;

	/// <summary>
	/// Register TViewModel as something to be instantiated when requested. Once instantiated it will be stored instead of creating new ones
	/// when requested. TView is used for building the visuals.
	/// </summary>
	/// <typeparam name="TViewModel"></typeparam>
	/// <typeparam name="TView"></typeparam>
	void Register<TViewModel, TView>(Func<TView> creator) where TViewModel : IDisposable where TView : IView;

	/// <summary>
	/// Creates a View of the given type.
	/// </summary>
	/// <returns></returns>
	IView CreateView<TView>() where TView : IView, new();
}
