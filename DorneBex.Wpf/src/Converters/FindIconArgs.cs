using WpfControl = System.Windows.Controls.Control;

namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// Hook allowing for additional conversion of values to icons that are
    /// otherwise not handled when using the <see cref="DynamicIconConverter"/>.
    /// </summary>
    public class FindIconArgs
    {
        /// <summary>
        /// Creates the arguments for converting the specified <paramref name="value"/> to an icon.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        public FindIconArgs(object value)
        {
            // Handlers set Icon; leaving it null makes the converter return null.
            this.Value = value;
        }

        /// <summary>
        /// The icon control that represents the converted object.
        /// </summary>
        public WpfControl Icon { get; set; }

        /// <summary>
        /// The value to convert.
        /// </summary>
        public object Value { get; }
    }
}
