/*
 * Walks WPF element trees: up the logical Parent chain to the root, down the visual tree
 * collecting descendants of one type, and up through a chain of parents that falls back across
 * logical, visual, content and inheritance-context links. The methods are independent and share
 * only the reflected InheritanceContext accessor, which GetParents uses as its last resort. Both
 * enumerating methods are lazy iterators, so trees are walked only as results are consumed.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace ELBELIA.Alta;
public static class VisualChildHelper
{
    #region Fields

    /// <summary>
    /// Resolved once at type initialization, because the property is non-public and can only be
    /// read through reflection.
    /// </summary>
    private static readonly PropertyInfo InheritanceContextProp =
        typeof(DependencyObject).GetProperty("InheritanceContext",
                                             BindingFlags.Instance | BindingFlags.NonPublic);

    #endregion

    #region Methods

    /// <summary>
    /// Recurses on the logical Parent; if a parent is not a FrameworkElement, the cast yields null
    /// and the result is null.
    /// </summary>
    public static FrameworkElement FindTopParent(FrameworkElement frameworkElement)
    {
        if (frameworkElement == null)
        {
            return null;
        }
        if (frameworkElement.Parent == null)
        {
            return frameworkElement;
        }
        return FindTopParent(frameworkElement.Parent as FrameworkElement);
    }

    public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
    {
        if (depObj != null)
        {
            // This is a depth-first pre-order walk: each matching child is yielded before its own
            // descendants, and depObj itself is never yielded.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t)
                {
                    yield return t;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }

    public static IEnumerable<DependencyObject> GetParents(DependencyObject child)
    {
        while (child != null)
        {
            // Each step tries the logical parent first, and each later source is tried only when
            // every earlier one gave null.
            var returnObject = LogicalTreeHelper.GetParent(child);

            if (returnObject == null)
            {
                if (child is FrameworkElement)
                {
                    returnObject =
                        VisualTreeHelper.GetParent(child);
                }

                if (returnObject == null)
                {
                    if (child is ContentElement contentElement)
                    {
                        returnObject = ContentOperations.GetParent(contentElement);
                    }
                }

                if (returnObject == null)
                {
                    returnObject = InheritanceContextProp.GetValue(child, null) as DependencyObject;
                }
            }

            // The parent found becomes the next child and is yielded even when null, so the
            // sequence ends with one null element.
            child = returnObject;
            yield return returnObject;
        }
    }

    #endregion
}
