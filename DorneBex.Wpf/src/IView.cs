using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;

namespace DorneBex.Wpf
{
    /// <summary>
    /// Interface that defines properties and methods used by the view service to display a UI window.
    /// </summary>
    public interface IWindowView : IWinView
    {
        /// <summary>
        /// Occurs when the window is activated by the user.
        /// </summary>
        event EventHandler Activated;

        /// <summary>
        /// Occurs when the window is deactivate by the user.
        /// </summary>
        event EventHandler Deactivated;

        /// <summary>
        /// Closes the window.
        /// </summary>
        void Close();

        /// <summary>
        /// Occurs when the window is closed.
        /// </summary>
        event EventHandler Closed;

        /// <summary>
        /// Occurs when the window is about to close.
        /// </summary>
        event System.ComponentModel.CancelEventHandler Closing;

        /// <summary>
        /// Shows the window. 
        /// </summary>
        void Show();

        /// <summary>
        /// Shows the window as a dialog. 
        /// </summary>
        /// <returns>A <see cref="bool" /> value that indicates whether the window was accepted or cancelled.</returns>
        bool? ShowDialog();
    }

    /// <summary>
    /// Represents the generic Win View service.
    /// </summary>
    public interface IWinView : IView
    {
        #region Public Properties

        /// <summary>
        /// Gets the rendering size (actual height) of this object.
        /// </summary>
        double ActualHeight { get; }

        /// <summary>
        /// Gets the rendering size (actual width) of this object.
        /// </summary>
        double ActualWidth { get; }

        /// <summary>
        /// Specifies the window height.
        /// </summary>
        double Height { get; set; }

        /// <summary>
        /// Specifies whether the window is occupying space in its parent. 
        /// </summary>
        Visibility Visibility { get; set; }

        /// <summary>
        /// Specifies the window horizontal alignment.
        /// </summary>
        HorizontalAlignment HorizontalAlignment { get; set; }

        /// <summary>
        /// Gets whether the window is focused.
        /// </summary>
        bool IsFocused { get; }

        /// <summary>
        /// Gets whether the window is visible. 
        /// </summary>
        bool IsVisible { get; }

        /// <summary>
        /// Specifies the window margin.
        /// </summary>
        Thickness Margin { get; set; }

        /// <summary>
        /// Gets and sets the window maximum height.
        /// </summary>
        double MaxHeight { get; set; }

        /// <summary>
        /// Gets and sets the window maximum width.
        /// </summary>
        double MaxWidth { get; set; }

        /// <summary>
        /// Gets and sets the window minimum height.
        /// </summary>
        double MinHeight { get; set; }

        /// <summary>
        /// Gets and sets the window minimum width.
        /// </summary>
        double MinWidth { get; set; }

        /// <summary>
        /// Gets the data associated with the window.
        /// </summary>
        object Tag { get; set; }

        /// <summary>
        /// Gets and sets the window vertical alignment.
        /// </summary>
        VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>
        /// Specifies the window width.
        /// </summary>
        double Width { get; set; }

        /// <summary>
        /// Gets an indication whether the content has been rendered.
        /// </summary>
        bool IsLoaded { get; }

        #endregion Public Properties

        #region Public Events

        /// <summary>
        /// Occurs when the DataContext property changes.
        /// </summary>
        event DependencyPropertyChangedEventHandler DataContextChanged;

        /// <summary>
        /// Occurs when the IsVisible property changes.
        /// </summary>
        event DependencyPropertyChangedEventHandler IsVisibleChanged;

        /// <summary>
        /// Occurs when the the mouse down.
        /// </summary>
        event MouseButtonEventHandler MouseDown;

        /// <summary>
        /// Occurs when the mouse enter.
        /// </summary>
        event MouseEventHandler MouseEnter;

        /// <summary>
        /// Occurs when the mouse leave.
        /// </summary>
        event MouseEventHandler MouseLeave;

        /// <summary>
        /// Occurs when the mouse up.
        /// </summary>
        event MouseButtonEventHandler MouseUp;

        /// <summary>
        /// Occurs when the content has been rendered.
        /// </summary>
        event RoutedEventHandler Loaded;

        #endregion Public Events
    }

    /// <summary>
    /// A Win View bound to a view model of type T.
    /// </summary>
    public interface IWinView<T> : IWinView, IView<T> where T : IViewModel
    {
    }
}
