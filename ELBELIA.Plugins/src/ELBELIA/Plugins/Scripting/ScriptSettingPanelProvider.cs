using System;
using System.Collections.Generic;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Plugins.Scripting
{
	/// <summary>
	/// Represents a setting panel provider from a Python script.
	/// </summary>
	/// <seealso cref="ELBELIA.Alta.Setup.ISettingPanelProvider" />
	public sealed class ScriptSettingPanelProvider : ISettingPanelProvider
	{
		private readonly ScriptedPlugin _scriptedPlugin;

		/// <summary>
		/// Initializes a new instance of the <see cref="ScriptSettingPanelProvider"/> class.
		/// </summary>
		/// <param name="scriptedPlugin">The scripted plugin.</param>
		/// <exception cref="ArgumentNullException"><paramref name="scriptedPlugin"/> is <c>null</c>.</exception>
		public ScriptSettingPanelProvider(ScriptedPlugin scriptedPlugin)
		{
			// The plugin itself supplies the info and settings providers, so the panel holds no
			// state of its own apart from the empty PanelItems list.
			_scriptedPlugin = scriptedPlugin ?? throw new ArgumentNullException(nameof(scriptedPlugin));
			PanelItems = new List<ISettingPanelItem>();
		}

		/// <summary>
		/// Gets the buttons; a scripted plugin provides none.
		/// </summary>
		public IEnumerable<IconButtonViewModel> Buttons => null;

		/// <summary>
		/// Gets the name of the display.
		/// </summary>
		/// <value>The name of the display.</value>
		public string DisplayName => ((ComponentContainer)_scriptedPlugin).DisplayName;

		/// <summary>
		/// Gets the image path.
		/// </summary>
		/// <value>The image path.</value>
		public string ImagePath => ((ComponentContainer)_scriptedPlugin).ImagePath;

		/// <summary>
		/// Gets the information provider.
		/// </summary>
		/// <value>The information provider.</value>
		public IInfoProvider InfoProvider => _scriptedPlugin;

		/// <inheritdoc/>
		public IList<ISettingPanelItem> PanelItems { get; }

		/// <summary>
		/// Invoked when [settings changed].
		/// </summary>
		public event EventHandler<AsyncEventArgs> SettingsChanged
		{
			// The accessors are empty, so handlers are discarded and this event is never raised.
			add { }
			remove { }
		}

		/// <summary>
		/// Gets the settings provider.
		/// </summary>
		/// <value>The settings provider.</value>
		public ISettingsProvider SettingsProvider => _scriptedPlugin;

		/// <inheritdoc/>
		public void Dispose()
		{
			// Do nothing here, we don't want the scripted plugin to be disposed when
			// the setting view is unloaded.
		}
	}
}
