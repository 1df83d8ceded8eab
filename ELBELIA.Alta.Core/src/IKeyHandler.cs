using System.Windows.Input;

namespace ELBELIA.Alta
{
    /// <summary>
    /// An interface for handling key presses on a view model.
    /// </summary>
    public interface IKeyHandler
    {
        /// <summary>
        /// Called when a key is pressed.
        /// </summary>
        /// <param name="key">The key that was pressed.</param>
        /// <param name="modifierKeys">Any modifer keys being used.</param>
        void HandleKeyPress(Key key, ModifierKeys modifierKeys);
    }
}
