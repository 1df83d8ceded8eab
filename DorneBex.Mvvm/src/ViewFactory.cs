using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace DorneBex.Mvvm;

/// <summary>
/// Maps view model types to view creators, from explicit registration or by name lookup cached
/// after the first hit.
/// </summary>
public class ViewFactory : IViewFactory
{
	private readonly Dictionary<string, Assembly> _assemblyCache = [];
	private readonly ConcurrentDictionary<Type, ViewMapping> _viewModelToView = [];
	public ViewFactory(ILogger<ViewFactory> logger)
	{
		ArgumentNullException.ThrowIfNull(logger);
		Logger = logger;
	}

	protected ILogger Logger { get; }

	public IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable
	{
		return GetViewForViewModel(typeof(TViewModel));
	}

	public IView GetViewForViewModel(Type viewModelType)
	{
		var mapping = GetViewMapping(viewModelType);
		// A missing mapping and a creator returning null both end in the same ArgumentException.
		var view = mapping?.Creator.Invoke();
		if (view == null)
		{
			throw new ArgumentException($"No view was found for {viewModelType}");
		}
		return view;
	}

	public void Register<TViewModel, TView>() 
		where TViewModel : IDisposable
		where TView : IView
	{
		var viewModelType = typeof(TViewModel);
		// Overwrites any earlier mapping for the same view model, including one found by name
		// lookup.
		_viewModelToView[viewModelType] = new ViewMapping(viewModelType, typeof(TView), () => Activator.CreateInstance<TView>());
	}

	public void Register<TViewModel, TView>(Func<TView> creator) 
		where TViewModel : IDisposable 
		where TView : IView
	{
		var viewModelType = typeof(TViewModel);
		_viewModelToView[viewModelType] = new ViewMapping(viewModelType, typeof(TView), () => creator());

	}
	public IView CreateView<TView>() where TView : IView,new() => new TView();
	
	private ViewMapping? GetViewMapping(Type viewModelType)
	{
		//- Pull from the dictionary if found 
		if (_viewModelToView.TryGetValue(viewModelType, out var viewMapping)) return viewMapping;
       
		var viewModelName = viewModelType.Name;
		// Replaces every occurrence, e.g. "MainViewModel" becomes "MainView".
		var viewName = viewModelName.Replace("ViewModel", "View");
        
		//- Try to resolve the View Name directly first
		var viewType = Type.GetType(viewName);
		if (viewType==null)
		{
			//- Seach all assemblies to find the type.  This will be a one-time hit per viewmodel type and cached in the dictionary
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (!_assemblyCache.ContainsKey(assembly.FullName))
				{
					_assemblyCache.Add(assembly.FullName, assembly);
				}

				// First match wins in assembly load order, so "MainView" can match "MainViewHost"
				// if that type comes first.
				foreach (var type in assembly.ExportedTypes)
				{
					//- One-time search for prefix match on View
					if (type.Name.StartsWith(viewName) && type.GetInterfaces().Any(x => x == typeof(IView)))
					{
						viewType = type;
						break;
					}
				}

				// The looser Contains pass only runs when no prefix match exists in this assembly,
				// before moving to the next one.
				if (viewType==null)
				{
					//- One-time search for Contains match on View
					foreach (var type in assembly.ExportedTypes)
					{
						if (type.Name.Contains(viewName) && type.GetInterfaces().Any(x => x == typeof(IView)))
						{
							viewType = type;
							break;
						}
					}
				}

				//- If we find something, stop the loop
				if (viewType!= null)
				{
					break;
				}
			}
		}

		//- All views should implement the IView interface
		if (viewType==null || viewType.GetInterfaces().All(x => x!= typeof(IView)))
		{
			Logger.LogError("Failed to find view for {0}",viewModelType);
			return null;
		}
		
		//- Cache the mapping for the view we found
		viewMapping = new ViewMapping(viewModelType, viewType,()=>(IView)Activator.CreateInstance(viewType));
		_viewModelToView[viewModelType] = viewMapping;
			
		return viewMapping;

	}
	private record ViewMapping(Type ViewModelType, Type ViewType, Func<IView> Creator);
}
