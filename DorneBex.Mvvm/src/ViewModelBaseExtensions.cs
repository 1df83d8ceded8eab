/*
 * Wraps an observable stream as a ReadOnlyObservableProperty by passing the view model, property
 * name and source to its constructor.
 */
using System;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Mvvm
{
    public static partial class ViewModelBaseExtensions
    {
        public static ReadOnlyObservableProperty<T> AsReadOnlyObservableProperty<T>(
            this IObservable<T> observable,
            ViewModelBase viewModel,
            string propertyName)
        {
            return new ReadOnlyObservableProperty<T>(viewModel, propertyName, observable);
        }
    }
}
