/*
 * Wraps a key press taken either from WPF KeyEventArgs or from a bare Key. Reads, and writes to
 * Handled, go to the wrapped args when they are present, and otherwise to local fields.
 */
using System.Windows.Input;

namespace ELBELIA.Alta.ViewModels;

// Use a wrapper around WPF's KeyEventArgs to isolate our ViewModels from the UI layers
public class KeyPressArgs
{
    private readonly KeyEventArgs? _keyEventArgs;
    private bool _handled;
    private readonly Key _key;

    public KeyPressArgs(Key key)
    {
        _key = key;
    }
    
    public KeyPressArgs(KeyEventArgs keyEventArgs)
    {
        _keyEventArgs = keyEventArgs;
    }

    public Key Key => _keyEventArgs?.Key ?? _key;
    /// <summary>
    /// Without wrapped args there is no system key, so Key.None is returned.
    /// </summary>
    public Key SystemKey => _keyEventArgs?.SystemKey ?? Key.None;
    public object? OriginalSource => _keyEventArgs?.OriginalSource;

    public bool Handled
    {
        // The local flag is only used by instances built from a bare Key.
        get => _keyEventArgs?.Handled ?? _handled;
        set
        {
            if (_keyEventArgs != null)
            {
                _keyEventArgs.Handled = value;
            }
            else
            {
                _handled = value;
            }
        }
    }
}
