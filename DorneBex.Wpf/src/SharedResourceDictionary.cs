/*
 * Loads each dictionary source once and then reuses it. The first instance given a Uri loads it
 * and caches itself in a static map, and later instances with that Uri merge the cached dictionary
 * instead of reloading it.
 */
using System.ComponentModel;
using System.Windows;

namespace DorneBex.Wpf;

public class SharedResourceDictionary : ResourceDictionary
{
	#region Fields

	private static readonly Lazy<bool> IsInDesignModeLazy = new(() => (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject)).Metadata.DefaultValue);

	private static readonly Dictionary<Uri, ResourceDictionary> SharedResourceDictionaries = new();

	private Uri _sourceUri;

	#endregion

	#region Properties

	private static bool IsInDesignMode => IsInDesignModeLazy.Value;

	public new Uri Source
	{
		get => _sourceUri;

		set
		{
			_sourceUri = value;

			if (!SharedResourceDictionaries.TryGetValue(value, out var resourceDictionary))
			{
				try
				{
					base.Source = value;
				}
				catch
				{
					// Load failures are swallowed only in design mode, where the instance is still
					// cached.
					if (!IsInDesignMode)
					{
						throw;
					}
				}

				SharedResourceDictionaries.Add(value, this);
			}
			else
			{
				MergedDictionaries.Add(resourceDictionary);
			}
		}
	}

	#endregion
}
