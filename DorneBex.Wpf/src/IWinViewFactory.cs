using DorneBex.Mvvm;
using System;
using System.Windows;

namespace DorneBex.Wpf
{
    /// <summary>
    /// Window View Factory Interface.
    /// </summary>
    public interface IWinViewFactory
    {
        #region Public Methods

        /// <summary>
        /// Gets a new view with no data context.
        /// </summary>
        /// <typeparam name="T">Specifies the view type.</typeparam>
        /// <returns>A new window view without any data context.</returns>
        IWinView GetView<T>() where T : IWinView;

        /// <summary>
        /// Non-generic form for a view type known only at run time. The generic overload constrains
        /// T to IWinView at compile time, but this one has no such constraint.
        /// </summary>
        IWinView GetView(Type type);

        #endregion Public Methods
    }
}
