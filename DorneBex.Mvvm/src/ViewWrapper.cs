/*
 * Wraps any view object that has a public DataContext property, reading and writing it through
 * reflection to bind view models.
 */
using System.Reflection;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Mvvm;

public class ViewWrapper : IView
{
    private readonly PropertyInfo _dataContextProperty;

    public ViewWrapper(object view)
    {
        View = view;
        // The property is looked up once; a view lacking it leaves this null.
        _dataContextProperty = view.GetType().GetRuntimeProperty("DataContext")!;
    }

    public object View { get; }

    public object? DataContext
    {
        get => _dataContextProperty.GetValue(View);
        set => _dataContextProperty.SetValue(View, value);
    }

    public IViewModel? ViewModel => DataContext as IViewModel;

    public void BindViewModel(IViewModel viewModel)
    {
        DataContext = viewModel;
    }
}
