#nullable enable

namespace ELBELIA.Alta.NoteTaking;

/// <summary>
/// Describes arguments during the <see cref="INoteTakingPlugin.CurrentEditorChanged"/> event.
/// </summary>
public class CurrentEditorChangedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public CurrentEditorChangedEventArgs(
        INoteTakingEditor? previous,
        INoteTakingEditor? current) {
        // Either side may be null, for example when there is no editor before or no editor after
        // the change.
        Previous = previous;
        Current = current;
    }

    /// <summary>
    /// Currently selected editor.
    /// </summary>
    public INoteTakingEditor? Current { get; }

    /// <summary>
    /// Previously selected editor.
    /// </summary>
    public INoteTakingEditor? Previous { get; }
}
