/*
 * AsyncEventArgs-based event data holding both the new template and the one it replaced, so
 * handlers can compare the two.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

public class TemplateChangedEventArgs : AsyncEventArgs
{
    public TemplateChangedEventArgs( Template template, Template previous )
    {
        Template = template;
        PreviousTemplate = previous;
    }

    public Template PreviousTemplate { get; }

    public Template Template { get; }
}
