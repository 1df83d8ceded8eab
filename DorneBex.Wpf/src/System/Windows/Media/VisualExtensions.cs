/*
 * Searches the WPF visual tree upward for an ancestor, or downward for descendants, of a given
 * type.
 */
using System.Windows;

namespace System.Windows.Media;

public static class VisualExtensions
{
	/// <summary>
	/// Walks up through VisualTreeHelper.GetParent and returns the nearest ancestor of type T,
	/// never the child itself; reaching the root without a match returns null.
	/// </summary>
	public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
	{
		while (true)
		{
			if (VisualTreeHelper.GetParent(child) is not { } parentObject) return default;

			if (parentObject is T t)
			{
				return t;
			}

			child = parentObject;
		}
	}

	public static T GetDescendantByType<T>(this Visual element, int maxDepth = 15) where T : class
	{
		return GetDescendantByType<T>(element, 0, maxDepth);
	}


	public static IList<T> GetDescendantsByType<T>(this Visual element) where T : class
	{
		var result = new List<T>();

		if (element == null)
		{
			return result;
		}

		try
		{
			// Matches T or a subclass of it, and a match ends the search on that branch, so
			// matches nested inside a match are not collected; there is no depth limit.
			if (element.GetType() == typeof(T) || element.GetType().IsSubclassOf(typeof(T)))
			{
				result.Add((T)(object)element);
				return result;
			}

			if (element is FrameworkElement frameworkElement)
			{
				// Applying the template first lets templated parts appear as visual children; any
				// error it throws is ignored.
				frameworkElement.ApplyTemplate();
			}
		}
		catch (Exception)
		{
		}

		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
		{
			var visual = VisualTreeHelper.GetChild(element, i) as Visual;
			var childResult = visual?.GetDescendantsByType<T>();

			if (childResult is not null)
			{
				result.AddRange(childResult);
			}
		}

		return result;
	}

	private static T GetDescendantByType<T>(this DependencyObject element, int currentDepth, int maxDepth = 15) where T : class
	{
		// The root is depth 0, so the default maxDepth of 15 examines depths 0 to 14, and a
		// maxDepth of 0 finds nothing.
		if (element == null || currentDepth >= maxDepth)
		{
			return null;
		}

		if (element.GetType() == typeof(T))
		{
			return element as T;
		}

		T foundElement = null;

		try
		{
			if (element is FrameworkElement frameworkElement)
			{
				frameworkElement.ApplyTemplate();
			}
		}
		catch (Exception)
		{
		}

		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
		{
			var visual = VisualTreeHelper.GetChild(element, i) as Visual;
			foundElement = visual.GetDescendantByType<T>(currentDepth + 1, maxDepth);
			if (foundElement != null)
			{
				break;
			}
		}

		return foundElement;
	}
}
