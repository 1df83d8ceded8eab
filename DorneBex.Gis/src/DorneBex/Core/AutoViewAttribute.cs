using System;

namespace DorneBex.Core
{
    /// <summary>
    /// Attribute used for decorating the View for a ViewModel
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class AutoViewAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AutoViewAttribute"/> class.
        /// </summary>
        /// <param name="viewModelType">
        /// The type of the ViewModel this view supports.
        /// </param>
        public AutoViewAttribute(Type viewModelType)
        {
            // No null check is made, so a missing type reaches ViewModelType unchanged.
            ViewModelType = viewModelType;
        }

        /// <summary>
        /// Gets the type of the view model that this view supports
        /// </summary>
        /// <value>
        /// The type of the view model this view supports
        /// </value>
        public Type ViewModelType { get; }
    }
}
