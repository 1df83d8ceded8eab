using DorneBex.Mvvm;
using System;

namespace ELBELIA.Alta
{
    /// <summary>
    /// A custom attribute that can be applied to an Enum in the Address Codes
    /// to associate related appIcon resources with the address code.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class DisplayGraphicAttribute : Attribute
    {
        /// <summary>
        /// Only one icon can be attached per target because AllowMultiple is false. The attribute
        /// is inherited by derived classes.
        /// </summary>
        public AppIcon Icon { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayGraphicAttribute" /> class.
        /// </summary>
        /// <param name="icon">The application icon.</param>
        public DisplayGraphicAttribute(AppIcon icon)
        {
            this.Icon = icon;
        }
    }
}
