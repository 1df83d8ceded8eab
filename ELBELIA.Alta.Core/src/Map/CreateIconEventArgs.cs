/*
 * Event data naming a trait and a template, with an icon, brush and Handled flag that handlers can
 * set.
 */
using System.Windows.Media;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Map;

public class CreateIconEventArgs(string traitName, string template) : System.EventArgs
{
    public Brush? Brush { get; set; }

    public bool Handled { get; set; }

    /// <summary>
    /// Stays the draggable button icon unless a handler replaces it.
    /// </summary>
    public object Icon { get; set; } = ButtonIcons.Draggable;

    public string TemplateName { get; } = template;

    public string TraitName { get; } = traitName;
}
