using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Threading;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace ELBELIA.Devices;

/// <summary>
/// The base class for all device containers.
/// </summary>
public abstract class ComponentContainer : IComponentContainer, ISettingsProvider, IInfoProvider, IDiagnosticsProvider, IDataSourcesProvider
{
	private const int DefaultDiagnosticsWaitTimeout = 5000;
	private const int DefaultSettingsRefreshTimeout = 2500;
	private readonly SemaphoreSlim _diagnosticsGate = new( 1, 1 );
	private readonly Stopwatch _lastCoercion = new();
	private IDiagnosticLogger? _diagnosticLogger;
	private int _diagnosticsWaitTimeout;
	private ImmutableList<IDataSourceProperty> _dataSourceProperties = ImmutableList<IDataSourceProperty>.Empty;
	private bool _diagnosticTimeSet;
	private ImmutableDictionary<string, CategorizedPropertyContainer<IDeviceDiagnostic>> _diagnosticProperties = ImmutableDictionary<string, CategorizedPropertyContainer<IDeviceDiagnostic>>.Empty;
	private ImmutableDictionary<string, CategorizedPropertyContainer<IDeviceProperty>> _infoProperties = ImmutableDictionary<string, CategorizedPropertyContainer<IDeviceProperty>>.Empty;
	private ImmutableList<IDevicePropertyPoller> _pollers = ImmutableList<IDevicePropertyPoller>.Empty;
	private ImmutableDictionary<string, object?> _previousValues = ImmutableDictionary<string, object?>.Empty;
	private ImmutableDictionary<string, DeviceProperty> _propertiesMap = ImmutableDictionary<string, DeviceProperty>.Empty;
	private ImmutableList<DevicePropertySync> _propertySyncs = ImmutableList<DevicePropertySync>.Empty;
	private bool _refreshTimeSet;
	private int _settingsRefreshTimeout;
	private ImmutableDictionary<string, CategorizedPropertyContainer<IDeviceSetting>> _settingProperties = ImmutableDictionary<string, CategorizedPropertyContainer<IDeviceSetting>>.Empty;

	/// <summary>
	/// Initializes a new instance of the <see cref="ComponentContainer"/> class.
	/// </summary>
	/// <param name="loggerFactory">The device container logger factory.</param>
	/// <exception cref="ArgumentNullException">The <paramref name="loggerFactory"/> argument was <see langword="null"/>.</exception>
	protected ComponentContainer( ILoggerFactory loggerFactory )
	{
		// The logger is created for the runtime type, so log categories name the concrete device
		// class.
		LoggerFactory = loggerFactory ?? throw new ArgumentNullException( nameof( loggerFactory ) );
		Logger = loggerFactory.CreateLogger( GetType() );
	}

	#region Public Properties

	/// <summary>
	/// Gets the display name of the device container.
	/// </summary>
	/// <value>
	/// The display name of the device container.
	/// </value>
	/// <example>
	/// Connected Device
	/// </example>
	public abstract string DisplayName { get; }

	/// <summary>
	/// Gets the image path.
	/// </summary>
	/// <value>
	/// The image path.
	/// </value>
	public virtual string? ImagePath => null;

	/// <summary>
	/// Gets the <see cref="TimeSpan"/> since the time a property coercion event last occurred (if any).
	/// </summary>
	/// <value>
	/// <see cref="TimeSpan"/> since the time a property coercion event last occurred (if any).
	/// </value>
	public TimeSpan? LastCoercionEvent => _lastCoercion.IsRunning ? _lastCoercion.Elapsed : null;

	/// <summary>
	/// Gets or sets the preferred units.
	/// </summary>
	/// <value>
	/// The preferred units.
	/// </value>
	public virtual Units PreferredUnits
	{
		get;
		set;
	}

	#endregion Public Properties

	#region Protected Properties

	/// <summary>
	/// Gets the <see cref="DevicePropertyDescription"/> that provides descriptions for all device properties.
	/// </summary>
	/// <value>
	/// The <see cref="DevicePropertyDescription"/>.
	/// </value>
	[SuppressMessage( "Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "This is provided as a hook for child classes because overriding this type is not required" )]
	public abstract IDescriptionProvider DescriptionProvider { get; }

	/// <summary>
	/// Gets the device property with the specified name.
	/// </summary>
	/// <value>
	/// The device property.
	/// </value>
	protected internal IDeviceProperty this[string propertyName] => GetProperty(propertyName);

	/// <summary>
	/// Gets a read only copy of all registered properties.
	/// </summary>
	/// <value>
	/// A read-only list of device properties.
	/// </value>
	protected internal IReadOnlyList<IDeviceProperty> RegisteredProperties => _propertiesMap.Values.ToList();

	/// <summary>
	/// Gets the settings that the child container explicitly registered.  Disclude settings inherited from parent container.
	/// </summary>
	/// <value>
	/// The settings.
	/// </value>
	protected IEnumerable<CategorizedPropertyContainer<IDeviceSetting>> InternalSettings => _settingProperties.Values;

	/// <summary>
	/// Gets the logger for the device container.
	/// </summary>
	/// <value>
	/// The logger.
	/// </value>
	protected ILogger Logger { get; }

	/// <summary>
	/// Gets the logger factory.
	/// </summary>
	/// <value>
	/// The logger factory.
	/// </value>
	protected ILoggerFactory LoggerFactory { get; }

	/// <summary>
	///     The length of time in milliseconds to wait when refreshing settings.
	/// </summary>
	/// <value>
	///     The settings refresh timeout.
	/// </value>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification = "This is provided as a hook for child classes because overriding this type is not required" )]
	public virtual int SettingsRefreshTimeout
	{
		get
		{
			// Zero is a legal explicit value, so a separate flag, rather than the value itself,
			// tells an unset timeout from one set to 0.
			if ( !_refreshTimeSet )
				return DefaultSettingsRefreshTimeout;
			return _settingsRefreshTimeout;
		}
		set
		{
			_settingsRefreshTimeout = value;
			_refreshTimeSet = true;
		}
	}

	/// <summary>
	///     The length of time in milliseconds that a call to
	///     <see cref="SaveSettings()" /> will wait for diagnostics on this container
	///     to be disabled before proceeding (if the container has
	///     any diagnostics).
	/// </summary>
	/// <value>
	///     The diagnostics wait timeout.
	/// </value>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification = "This is provided as a hook for child classes because overriding this type is not required" )]
	public virtual int DiagnosticsWaitTimeout
	{
		get
		{
			// Same pattern: until a value is assigned, the getter reports the default of 5000 ms,
			// and after that it reports the assigned value, even 0.
			if ( !_diagnosticTimeSet )
				return DefaultDiagnosticsWaitTimeout;
			return _diagnosticsWaitTimeout;
		}

		set
		{
			_diagnosticsWaitTimeout = value;
			_diagnosticTimeSet = true;
		}
	}

	#endregion Protected Properties

	#region Public Propeties

	/// <inheritdoc />
	public IReadOnlyList<IDevicePropertyPoller> Pollers => _pollers;

	/// <inheritdoc />
	public virtual IReadOnlyList<IDataSourceProperty> DataSources => _dataSourceProperties;

	#endregion Public Propeties

	#region Abstract Methods

	/// <summary>
	///     Disables diagnostics on the device.
	/// </summary>
	/// <returns>An awaitable task.</returns>
	protected abstract Task DisableDiagnosticsCore();

	/// <summary>
	///     Enables diagnostics on the device.
	/// </summary>
	/// <returns>An awaitable task.</returns>
	protected abstract Task EnableDiagnosticsCore();

	/// <summary>
	///     Refreshes the settings from the device.
	/// </summary>
	/// <returns>An awaitable task.</returns>
	protected abstract Task RefreshSettingsCore();

	/// <summary>
	///     Saves the settings to the device.
	/// </summary>
	/// <returns>An awaitable task.</returns>
	protected abstract Task SaveSettingsCore();

	#endregion Abstract Methods

	#region Diagnostics Properties and Events

	/// <inheritdoc />
	public virtual IDiagnosticLogger? DiagnosticLogger
	{
		get => _diagnosticLogger;
		set
		{
			_diagnosticLogger = value;
			// The logger's header is built from the diagnostics that exist at assignment time.
			// Diagnostics registered later are not added to it.
			SetupDiagnosticLogging();
		}
	}

	/// <summary>
	///     Gets (and lazy loads if not already loaded) diagnostic details for the device.
	/// </summary>
	public virtual IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics
	{
		get
		{
			// The values come from a snapshot and are sorted using the container type's own
			// comparison. A new list is built and sorted on every read.
			var diagnostics = _diagnosticProperties.Values.ToList();
			diagnostics.Sort();
			return diagnostics;
		}
	}

	/// <inheritdoc />
	public bool IsDiagnosticsEnabled { get; protected set; }

	/// <summary>
	/// Sets whether diagnostic polling is active.
	/// </summary>
	/// <param name="isEnabled">True if polling is active, false otherwise.</param>
	public void SetIsDiagnosticsEnabled( bool isEnabled ) => IsDiagnosticsEnabled = isEnabled;

	/// <inheritdoc />
	public async Task DisableDiagnostics()
	{
		// The gate serialises enable and disable calls. Without it, an enable and a disable that
		// overlap could leave IsDiagnosticsEnabled out of step with the device and the pollers.
		using ( await _diagnosticsGate.WaitAsyncAsDisposable() )
		{
			// A disable call while already disabled is only logged. The device call and the poller
			// shutdown still run.
			if ( !IsDiagnosticsEnabled )
			{
				Logger.LogDebug( "Diagnostics was already disabled." );
			}

			// The device is told first, then the pollers are stopped. If the device call throws,
			// the pollers keep running, the flag stays unchanged, and the gate is still released
			// by the using block.
			await DisableDiagnosticsCore().ConfigureAwait( false );
			await DisablePollers();
			// The flag is set only after both steps succeed, so a failure leaves it reporting the
			// previous state.
			IsDiagnosticsEnabled = false;
			RaiseDiagnosticsDisabled();
		}
	}

	/// <inheritdoc />
	public async Task EnableDiagnostics()
	{
		using ( await _diagnosticsGate.WaitAsyncAsDisposable() )
		{
			if ( IsDiagnosticsEnabled )
			{
				Logger.LogDebug( "Diagnostics was already enabled." );
			}

			// The device is enabled before the pollers start, so the pollers never query a device
			// whose diagnostics are off.
			await EnableDiagnosticsCore().ConfigureAwait( false );
			await EnablePollers();
			IsDiagnosticsEnabled = true;
			RaiseDiagnosticsEnabled();
		}
	}

	/// <inheritdoc />
	public event EventHandler? DiagnosticsDisabled;

	/// <inheritdoc />
	public event EventHandler? DiagnosticsEnabled;

	#endregion Diagnostics Properties and Events

	#region Settings Properties and Events

	/// <summary>
	///     Gets the device settings.
	/// </summary>
	public virtual IReadOnlyList<CategorizedPropertyContainer<IDeviceSetting>> Settings
	{
		get
		{
			var sortedSettings = _settingProperties.Values.ToList();
			sortedSettings.Sort();
			return sortedSettings;
		}
	}

	/// <summary>
	///     Saves editable settings to device.
	/// </summary>
	/// <returns>n awaitable task.</returns>
	public async Task SaveSettings()
	{
		// SettingsSaved is raised only after SaveSettingsCore completes. If that call throws, no
		// event is raised.
		await SaveSettingsCore().ConfigureAwait( false );
		await RaiseSettingsSaved();
	}

	/// <summary>
	///     Refresh settings asynchronously.
	/// </summary>
	/// <returns>An awaitable task.</returns>
	public Task RefreshSettings() => RefreshSettingsCore();

	/// <inheritdoc />
	public event EventHandler<AsyncEventArgs>? SettingsSaved;

	#endregion Settings Properties and Events

	#region Information Properties and Events

	/// <summary>
	/// Gets (and lazy loads if not already loaded) information about the device.
	/// </summary>
	/// <value>
	/// The device information.
	/// </value>
	public virtual IReadOnlyList<CategorizedPropertyContainer<IDeviceProperty>> Info
	{
		get
		{
			var sortedInfo = _infoProperties.Values.ToList();
			sortedInfo.Sort();
			return sortedInfo;
		}
	}

	#endregion Information Properties and Events

	#region Diagnostics Protected Methods

	/// <summary>
	///     Raises the <see cref="DiagnosticsEnabled" /> event.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to raise diagnostic related events without having to worry about formatting the EventArgs or worry about checking for null events." )]
	public virtual void RaiseDiagnosticsEnabled() => DiagnosticsEnabled?.Invoke( this, EventArgs.Empty );

	/// <summary>
	///     Raises the <see cref="DiagnosticsDisabled" /> event.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to raise diagnostic related events without having to worry about formatting the EventArgs or worry about checking for null events." )]
	public virtual void RaiseDiagnosticsDisabled() => DiagnosticsDisabled?.Invoke( this, EventArgs.Empty );

	#endregion Diagnostics Protected Methods

	#region Device Property Registration Methods

	/// <summary>
	///     Gets the <see cref="DeviceProperty" /> with the specified name.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <returns>The registered <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">The <see cref="DeviceProperty" /> was not registered with the parent container.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to get properties without having to worry about checking if it is registered or not or have to check for null events on the dictionary." )]
	public DeviceProperty GetProperty( string propertyName )
	{
		if ( _propertiesMap.TryGetValue( propertyName, out var property ) )
			return property;

		throw new ArgumentException(
			string.Format(
				CultureInfo.InvariantCulture,
				Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
				propertyName ) );
	}

	/// <summary>
	///     Gets the <see cref="DeviceProperty" /> with the specified property expression.
	/// </summary>
	/// <typeparam name="T">The <see cref="Type" /> of the <see cref="DeviceProperty" />.</typeparam>
	/// <param name="propertyExpression">The property expression.</param>
	/// <returns>The registered <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">The <see cref="DeviceProperty" /> was not registered with the parent container.</exception>
	public DeviceProperty GetProperty<T>( Expression<Func<T>> propertyExpression )
	{
		var propertyName = GetPropertyName( propertyExpression );
		return GetProperty( propertyName );
	}

	/// <summary>
	///     Overrides the property metadata for a given property.
	/// </summary>
	/// <param name="propertyName">Name of the property to override the metadata for</param>
	/// <param name="metaData">The meta data to set on the specified property</param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to change the meta data for properties" )]
	public void OverrideMetadata( string propertyName, DevicePropertyMetadata metaData )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			throw new ArgumentException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		// DisplayName and Advanced are always overwritten. The description is replaced only when
		// the new one is non-empty, so the existing description survives an empty override.
		property.DisplayName = metaData.DisplayName;
		property.Advanced = metaData.Advanced;
		if ( !string.IsNullOrEmpty( metaData.Description ) )
			property.Description = metaData.Description;
	}

	/// <summary>
	///     Overrides the property value metadata for a given property.
	/// </summary>
	/// <param name="propertyName">Name of the property to override the value metadata for</param>
	/// <param name="valueMetadata">The property value meta data to set on the specified property</param>
	/// <exception cref="ArgumentException">
	///     <para>
	///         <paramref name="propertyName" /> was not registered with the parent container. Only previously registered
	///         properties can have
	///         their value metadata changed.
	///     </para>
	/// </exception>
	public void OverrideMetadata( string propertyName, DevicePropertyValueMetadata valueMetadata )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			throw new ArgumentException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		// The validator and units are replaced even when null. The default is replaced only when a
		// non-null default is given.
		property.Validator = valueMetadata.Validator;
		property.DevicePropertyUnits = valueMetadata.DevicePropertyUnits;
		// A null QueryFunc in the metadata clears any existing query function on the property.
		property.QueryFunc = GetQueryFunc( valueMetadata );
		if ( valueMetadata.DefaultValue != null )
			property.SetDefault( valueMetadata.DefaultValue );
	}

	/// <summary>
	///     <para>Registers the specified setting with the specified category and setting group.</para>
	/// </summary>
	/// <param name="deviceProperty">The setting.</param>
	/// <param name="grouping"></param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to register settings without having to worry about too much extra details like syncronizing notifications. And it can reuse the same setting in different categories if needed." )]
	public void RegisterSetting( IDeviceSetting deviceProperty, DevicePropertyGrouping grouping )
	{
		// The same setting may be registered in several categories or groups. FindSetting returns
		// only the first match.
		var category = FindOrAddCategory( ref _settingProperties, grouping.CategoryName, grouping.CategoryDisplayName, grouping.CategorySortOrder );
		var group = FindOrAddGroup( category, grouping.GroupName, grouping.GroupDisplayName, grouping.GroupSortOrder );
		group.AddProperty( deviceProperty );
	}

	/// <inheritdoc />
	public event EventHandler<AsyncEventArgs>? SettingsChanged;

	/// <inheritdoc />
	public void UnregisterSetting( IDeviceSetting deviceProperty, params DevicePropertyGrouping[] groupings ) => UnregisterSetting( deviceProperty, false, groupings );

	/// <inheritdoc />
	public void UnregisterSetting( IDeviceSetting deviceProperty, bool suppressSettingChangeEvent, params DevicePropertyGrouping[] groupings )
	{
		var removed = false;
		// With no groupings, only the first group that contains the setting is cleared. Copies of
		// it registered in other groups remain.
		if ( groupings.Length == 0 )
		{
			var found = FindSetting( deviceProperty );
			if ( found != null )
			{
				found.Item2.RemoveProperty( deviceProperty );
				// Empty groups are dropped, but categories are never removed even when they become
				// empty.
				if ( found.Item2.Properties.Count == 0 )
					found.Item1.RemoveGroup( found.Item2 );

				removed = true;
			}
		}
		else
		{
			foreach ( var grouping in groupings )
			{
				// A missing category or group for one grouping is logged and skipped, and the
				// remaining groupings are still processed.
				var category = InternalSettings.FirstOrDefault( c => c.CategoryName == grouping.CategoryName );
				if ( category == null )
				{
					Logger.LogDebug( "Failed to find a category '{0}' to unregister '{1}' ({2})", grouping.CategoryName, deviceProperty.Name, deviceProperty );
					continue;
				}

				var group = category.PropertyGroups.FirstOrDefault( g => g.GroupName == grouping.GroupName );
				if ( group == null )
				{
					Logger.LogDebug( "Failed to find a property group '{0}' to unregister '{1}' ({2})", grouping.GroupName, deviceProperty.Name, deviceProperty );
					continue;
				}

				if ( group.Properties.Contains( deviceProperty ) )
				{
					group.RemoveProperty( deviceProperty );
					removed = true;
				}

				// The empty-group check runs whether or not this call removed anything, so a group
				// that was already empty is also dropped.
				if ( group.Properties.Count == 0 )
					category.RemoveGroup( group );
			}
		}

		// SettingsChanged fires only when at least one removal happened.
		if ( !removed )
			return;

		Logger.LogDebug( "Unregistered {Setting} from settings", deviceProperty.Name );

		if ( !suppressSettingChangeEvent )
			Task.Run( RaiseSettingsChanged ).SafeFireAndForget();
	}

	/// <inheritdoc />
	public bool HasSetting( IDeviceSetting setting ) => FindSetting( setting ) != null;

	/// <summary>
	///     <para>Registers a detached <see cref="DeviceProperty{T}" />.</para>
	///     <para>
	///     A detached property is not registered with the container and therefore does not have any events raised when
	///     it changes. Only when the property is explicitly set in the container can that be done (use <see cref="M:ELBELIA.Devices.ComponentContainer.RegisterProperty``1(``0)" />)
	///     to make it attached to the container.
	///     </para>
	/// <para>
	///     Use this method to register a <see cref="DeviceProperty{T}" /> that does not map to an actual property on the
	///     major container. For example,
	///     many of the <see cref="IDeviceDiagnostic" /> property values are displayed along side of a <see cref="Setting" />
	///     but the setting is polled using a
	///     separate ICommunicationPoller (ie CommunicationPoller or BackgroundCommunicationPoller). Therefore, the diagnostic
	///     property simply
	///     subscribes to PropertyChanged events from the setting and pass through the value change. Since the diagnostic
	///     property is detached, when it is polled it
	///     will not raise the PropertyChanged event. since the backing setting property did not actually change no event is
	///     raised -- however, the UI will update.
	/// </para>
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">The property name</param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <returns>The registered <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification = "This method is provided as a convenient way for subclasses to register detached properties without having to worry about too much extra details like syncronizing notifications. It is also here so the base device container can use it." )]
	public DeviceProperty<T> RegisterDetachedProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata )
	{
		if ( propertyMetadata == null )
			throw new ArgumentNullException( nameof( propertyMetadata ) );

		// The name is not validated against a CLR property here, unlike the RegisterProperty
		// overloads that call ValidateProperty. Any name is accepted, and an existing registration
		// with that name is replaced.
		var property = CreateProperty<T>( propertyName, propertyMetadata, propertyValueMetadata, propertyValueMetadata?.DefaultValue );
		return RegisterProperty( property );
	}

	/// <summary>
	///     <para>Registers the given <see cref="DeviceProperty" />.</para>
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="property">The property to register</param>
	/// <returns>The newly registered property</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="property" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="property" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to register individual DeviceProperty objects without having to worry about too much extra details like syncronizing notifications. It is also here so the base device container can use it." )]
	public T RegisterProperty<T>( T property ) where T : DeviceProperty
	{
		// The container is set before the property is published in the map, so any lookup that
		// finds the property also sees its owner.
		property.Container = this;

		// Registering under a name that is already present replaces the previous entry. The old
		// property keeps its event subscriptions and its Container reference, because only the new
		// instance is wired here.
		ImmutableInterlocked.AddOrUpdate( ref _propertiesMap, property.Name, ( DeviceProperty)property, ( _, _ ) => ( DeviceProperty)property );
		// Seeding the previous value at registration means the first ValueReceived is compared
		// against the property's current value. A first received value equal to it raises no
		// change event.
		ImmutableInterlocked.AddOrUpdate( ref _previousValues, property.Name, property.Value, ( _, _ ) => property.Value );

		// These subscriptions are the only link from a property's value changes to
		// DevicePropertyChanged and PreviewCoercion on the container. UnregisterProperty removes
		// them again.
		property.ValueReceived += WhenDevicePropertyValueReceived;
		property.PreviewCoercion += OnPreviewDevicePropertyCoercion;

		return property;
	}

	/// <summary>
	///     <para>Unregisters the given device property.</para>
	/// </summary>
	/// <param name="property">The property to unregister</param>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="property" /> does not exist on the major device container.</para>
	/// </exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to unregister individual DeviceProperty objects without having to worry about too much extra details like syncronizing notifications. It is also here so the base device container can use it." )]
	public void UnregisterProperty( DeviceProperty property )
	{
		if ( property == null )
			throw new ArgumentNullException( nameof( property ) );

		// Handlers are detached before the map entries are removed, so a value arriving
		// mid-unregister cannot re-add the name to the previous-values map through the handler.
		property.ValueReceived -= WhenDevicePropertyValueReceived;
		property.PreviewCoercion -= OnPreviewDevicePropertyCoercion;
		property.Container = null;

		// Removal is by name. If a different instance was registered under the same name, that
		// instance's entry is removed even though its handlers stay attached.
		ImmutableInterlocked.TryRemove( ref _propertiesMap, property.Name, out _ );
		ImmutableInterlocked.TryRemove( ref _previousValues, property.Name, out _ );
	}

	#endregion Device Property Registration Methods

	#region Try Set Methods

	/// <summary>
	/// <para>
	///     Sets the value of the specified property only if the old property value equals the new value (otherwise the
	///     device property
	///     will not be set)
	/// </para>
	/// <para>
	///     This method supresses any exceptions that may occur during property value validation. If an exception is necessary
	///     to handle please use
	///     <see
	///         cref="M:ELBELIA.Devices.ComponentContainer.TrySetPropertyValue(System.String,System.Object,System.Boolean,System.Boolean,System.Boolean@)" />
	///     .
	/// </para>
	/// </summary>
	/// <param name="propertyName">Name of the property to try setting</param>
	/// <param name="value">The value to try to set the property to</param>
	public void TrySetPropertyValue( string propertyName, object? value ) => TrySetPropertyValue( propertyName, value, false, false );

	/// <summary>
	/// <para>
	///     Sets the value of the specified property only if the old property value equals the new value (otherwise the
	///     device property
	///     will not be set)
	/// </para>
	/// <para>
	///     This method supresses any exceptions that may occur during property value validation. If an exception is necessary
	///     to handle please use
	///     <see
	///         cref="M:ELBELIA.Devices.ComponentContainer.TrySetPropertyValue(System.String,System.Object,System.Boolean,System.Boolean,System.Boolean@)" />
	///     .
	/// </para>
	/// </summary>
	/// <param name="propertyName">Name of the property to try setting</param>
	/// <param name="value">The value to try to set the property to</param>
	/// <param name="diagnostic">Sets whether or not the value should be treated as a diagnostic value or not.</param>
	public void TrySetPropertyValue( string propertyName, object? value, bool diagnostic ) => TrySetPropertyValue( propertyName, value, false, diagnostic );

	/// <summary>
	/// <para>
	///     Sets to value of the specified property only if the old property value equals the new value (otherwise the
	///     device property
	///     will not be set)
	/// </para>
	/// <para>
	///     This method supresses any exceptions that may occur during property value validation. If an exception is necessary
	///     to handle please use
	///     <see
	///         cref="M:ELBELIA.Devices.ComponentContainer.TrySetPropertyValue(System.String,System.Object,System.Boolean,System.Boolean,System.Boolean@)" />
	///     .
	/// </para>
	/// </summary>
	/// <param name="propertyName">Name of the property to try setting</param>
	/// <param name="value">The value to try to set the property to</param>
	/// <param name="coerce">
	/// Whether or not to run the values through coercion
	/// 
	/// When coercion is true:
	/// - The <see cref="PreviewCoercion" /> event is raised during coercion
	/// - The new value will then be set to the coerced value TWICE if it passes validation
	/// 
	/// This is a behavior that cannot be altered.
	/// </param>
	/// <param name="diagnostic">Sets whether or not the value should be treated as a diagnostic value or not.</param>
	public virtual void TrySetPropertyValue( string propertyName, object? value, bool coerce, bool diagnostic ) => TrySetPropertyValue( propertyName, value, coerce, diagnostic, out _ );

	#endregion Try Set Methods

	#region Device Property Registration Helper Methods

	/// <summary>
	/// Creates a property with the specified property metadata, property value metadata, and default value.
	/// </summary>
	/// <typeparam name="T">The type of the value the property represents.</typeparam>
	/// <param name="propertyMetadata">The property meta data (Display data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validator, formatter, etc.)</param>
	/// <param name="defaultValue">The default value.</param>
	/// <param name="parent">The parent/owning <see cref="ComponentContainer"/> for the property.</param>
	/// <param name="propertyName">The name of the property. If not explicitly passed will imply property name by compiler using the <see cref="CallerMemberNameAttribute"/>.</param>
	/// <returns>The property.</returns>
	public static DeviceProperty<T> CreateProperty<T>( DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata = null, object? defaultValue = null, ComponentContainer? parent = null, [CallerMemberName] string? propertyName = null ) =>
		CreateProperty<T>( propertyName, propertyMetadata, propertyValueMetadata, defaultValue, parent );


	/// <summary>
	///     Creates the property with the specified name and property meta data, property value meta data and default value.
	/// </summary>
	/// <typeparam name="T">The type of the value the property represents</typeparam>
	/// <param name="propertyName">The name of the property</param>
	/// <param name="propertyMetadata">The property meta data (Display data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validator, formatter, etc.)</param>
	/// <param name="defaultValue">The default value.</param>
	/// <param name="parent">The parent/owning <see cref="ComponentContainer"/> for the property.</param>
	/// <returns>The property</returns>
	public static DeviceProperty<T> CreateProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata = null, object? defaultValue = null, ComponentContainer? parent = null )
	{
		var type = typeof( T );
		var validator = GetValidator( propertyValueMetadata, type );
		var formatter = GetFormatter( propertyValueMetadata );
		var queryFunc = GetQueryFunc( propertyValueMetadata );
		var unit = GetUnit( propertyValueMetadata );
		var property = new DeviceProperty<T>( propertyName, propertyMetadata.DisplayName, queryFunc, validator, formatter, unit )
		{
			Description = propertyMetadata.Description, Advanced = propertyMetadata.Advanced, Container = parent
		};

		// If the default value is not the default for the type of T set it
		if ( defaultValue != null && !defaultValue.Equals( default( T ) ) )
		{
			property.SetDefault( defaultValue );

			// The default becomes the current value only when the property has no value yet. For
			// value types that are never null, only SetDefault takes effect.
			if ( property.Value == null )
				property.SetValue( defaultValue );
		}
		// Otherwise rely on the propertyValueMetadata defult value
		else if ( propertyValueMetadata?.DefaultValue != null )
		{
			property.SetDefault( propertyValueMetadata.DefaultValue );
			if ( property.Value == null )
				property.SetValue( propertyValueMetadata.DefaultValue );
		}

		return property;
	}

	/// <summary>
	///     Gets the name of the property.
	/// </summary>
	/// <typeparam name="T">Type of property</typeparam>
	/// <param name="exp">The property expression</param>
	/// <returns>The string name of the property</returns>
	public static string? GetPropertyName<T>( Expression<Func<T>> exp ) => exp == null ? null : ( ( MemberExpression ) exp.Body ).Member.Name;

	/// <summary>
	///     Registers the specified parent.
	/// </summary>
	/// <typeparam name="T">The type to register as</typeparam>
	/// <param name="parent">The parent.</param>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="propertyMetadata">The property metadata.</param>
	/// <param name="propertyValueMetadata">The property value metadata.</param>
	/// <returns></returns>
	public static DeviceProperty<T> Register<T>( ComponentContainer parent, string propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata ) => parent.RegisterProperty( CreateProperty<T>( propertyName, propertyMetadata, propertyValueMetadata, propertyValueMetadata?.DefaultValue, parent ) );

	internal static IDevicePropertyValueFormatter GetFormatter( DevicePropertyValueMetadata? propertyValueMetadata )
	{
		// An explicit formatter in the metadata always wins over one inferred from the validator.
		if ( propertyValueMetadata != null && propertyValueMetadata.Formatter != null )
			return propertyValueMetadata.Formatter;

		var validator = propertyValueMetadata?.Validator;
		return GetFormatter( validator );
	}

	internal static IDevicePropertyValueFormatter GetFormatter( DevicePropertyValueValidator? validator )
	{
		if ( validator == null )
			return new DefaultValueFormatter();

		// Order matters. String and text validators are checked first, so a validator whose
		// ValueType is string always gets a text formatter even when it is also numeric.
		if ( validator.ValueType == typeof( string ) || validator is TextPropertyValueValidator )
			return new TextValueFormatter();

		// Numeric validators and int, short and byte use the integer formatter. Long and other
		// integral types fall through to the default formatter.
		if ( validator is NumericPropertyValueValidator || validator.ValueType == typeof( int ) || validator.ValueType == typeof( short ) || validator.ValueType == typeof( byte ) )
			return new NumericValueFormatter();

		// A decimal validator supplies the same precision for both formatter arguments. For a
		// precision of 2, both values are 2.
		if ( validator is DecimalPropertyValueValidator decValidator )
			return new DecimalValueFormatter( decValidator.Precision, decValidator.Precision );

		// Double and float without a decimal validator get fixed values of 5 and 3.
		if ( validator.ValueType == typeof( double ) || validator.ValueType == typeof( float ) )
			return new DecimalValueFormatter( 5, 3 );

		if ( validator.ValueType == typeof( bool ) )
			return new BooleanValueFormatter();

		return new DefaultValueFormatter();
	}

	internal static DevicePropertyValueValidator GetValidator( DevicePropertyValueMetadata? propertyValueMetadata, Type propertyType )
	{
		if ( propertyValueMetadata?.Validator != null )
			return propertyValueMetadata.Validator;

		// Without a validator in the metadata, a default validator typed to the property is
		// created, so every property has a non-null validator.
		return new DefaultPropertyValueValidator( propertyType );
	}

	private static CategorizedPropertyContainer<TU> FindOrAddCategory<TU>(
		ref ImmutableDictionary<string, CategorizedPropertyContainer<TU>> categories,
		string categoryName,
		string categoryDisplayName,
		int sortOrder ) where TU : IDeviceProperty
	{
		if ( categories == null )
			throw new ArgumentNullException( nameof( categories ) );

		// An empty category name is rejected with ArgumentNullException, not ArgumentException.
		if ( string.IsNullOrEmpty( categoryName ) )
			throw new ArgumentNullException( nameof( categoryName ) );

		// GetOrAdd may build the factory's object and then discard it if another thread added the
		// category first. The returned instance is always the one stored in the dictionary.
		return ImmutableInterlocked.GetOrAdd( ref categories, categoryName, _ => new CategorizedPropertyContainer<TU>( categoryName, categoryDisplayName, sortOrder ) );
	}

	private static DevicePropertyGroup<TU> FindOrAddGroup<TU>( CategorizedPropertyContainer<TU> container, string groupName, string groupDisplayName, int sortOrder ) where TU : IDeviceProperty
	{
		if ( container == null )
			throw new ArgumentNullException( nameof( container ) );

		// Group lookup and insertion are not atomic. Two concurrent registrations for a new group
		// name can both create and add a group.
		var grp = container.PropertyGroups.FirstOrDefault( g => g.GroupName == groupName );
		if ( grp == null )
		{
			// As with categories, an existing group keeps the display name and sort order from its
			// first registration.
			grp = new DevicePropertyGroup<TU>( groupName, groupDisplayName, sortOrder );
			container.AddGroup( grp );
		}

		return grp;
	}

	private static Func<Task>? GetQueryFunc( DevicePropertyValueMetadata? propertyValueMetadata ) => propertyValueMetadata?.QueryFunc;

	/// <summary>
	/// With no metadata units, all three units are None, so GetUnit returns None for every display
	/// unit system.
	/// </summary>
	private static DevicePropertyUnits GetUnit( DevicePropertyValueMetadata? propertyValueMetadata ) => propertyValueMetadata?.DevicePropertyUnits ?? new DevicePropertyUnits( Unit.None, Unit.None, Unit.None );

	#endregion Device Property Registration Helper Methods

	#region Container Create Property

	/// <summary>
	///     Creates a new property on the current container.
	/// </summary>
	/// <typeparam name="T">The <see cref="Type" /> of the property to create.</typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="propertyMetadata">The <see cref="DevicePropertyMetadata" />.</param>
	/// <param name="propertyValueMetadata">The <see cref="DevicePropertyValueMetadata" />.</param>
	/// <param name="defaultValue">The default value.</param>
	/// <returns></returns>
	public DeviceProperty<T> CreateProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata,
		DevicePropertyValueMetadata propertyValueMetadata, T defaultValue ) => CreateProperty<T>( propertyName, propertyMetadata, propertyValueMetadata, defaultValue, this );

	#endregion Container Create Property

	#region Device Property Change Event

	/// <summary>
	/// Occurs when a property has changed.
	/// </summary>
	public event EventHandler<DevicePropertyChangedEventArgs>? DevicePropertyChanged;

	#endregion Device Property Change Event

	#region Find Methods

	/// <summary>
	///     Finds the specified diagnostic amongs all categories and groups.
	/// </summary>
	/// <param name="deviceProperty">The diagnostic.</param>
	/// <returns></returns>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to find a certain property without having to worry about checking for null events on the dictionary values or lists within the holders." )]
	public Tuple<CategorizedPropertyContainer<IDeviceDiagnostic>, DevicePropertyGroup<IDeviceDiagnostic>>? FindDiagnostic( IDeviceDiagnostic deviceProperty )
	{
		foreach ( var category in _diagnosticProperties.Values )
		foreach ( var group in category.PropertyGroups )
			if ( group.Properties.Contains( deviceProperty ) )
				return new Tuple<CategorizedPropertyContainer<IDeviceDiagnostic>, DevicePropertyGroup<IDeviceDiagnostic>>( category, group );

		return null;
	}

	/// <summary>
	///     Finds the s
	/// </summary>
	/// <param name="deviceProperty">The information.</param>
	/// <returns></returns>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to find a certain property without having to worry about checking for null events on the dictionary values or lists within the holders." )]
	public Tuple<CategorizedPropertyContainer<IDeviceProperty>, DevicePropertyGroup<IDeviceProperty>>? FindInfo( IDeviceProperty deviceProperty )
	{
		foreach ( var category in _infoProperties.Values )
		foreach ( var group in category.PropertyGroups )
			if ( group.Properties.Contains( deviceProperty ) )
				return new Tuple<CategorizedPropertyContainer<IDeviceProperty>, DevicePropertyGroup<IDeviceProperty>>( category, group );

		return null;
	}

	/// <summary>
	///     Finds the information by property name and an optional property grouping.
	/// </summary>
	/// <param name="propertyName">
	///     Name of the property to find. Can pass null to find a category and group if only providing a
	///     <paramref name="propertyGrouping" />.
	/// </param>
	/// <param name="propertyGrouping">
	///     An optional <see cref="DevicePropertyGrouping" /> that can be provided to speed up finding a
	///     <see cref="IDeviceProperty" />.
	/// </param>
	/// <returns></returns>
	public IDeviceProperty? FindInfoByPropertyName( string? propertyName, DevicePropertyGrouping? propertyGrouping = null )
	{
		if ( propertyGrouping != null )
		{
			// With a grouping, only that one group is searched. A property that lives elsewhere is
			// not found through this path.
			_infoProperties.TryGetValue( propertyGrouping.CategoryName, out var categoryContainer );
			var group = categoryContainer?.PropertyGroups.FirstOrDefault( g => g.GroupName == propertyGrouping.GroupName );
			return group?.Properties.FirstOrDefault( p => p.Name == propertyName );
		}

		foreach ( var category in _infoProperties.Values )
		foreach ( var group in category.PropertyGroups )
		{
			// A null propertyName matches only properties whose Name is null.
			var found = group?.Properties.FirstOrDefault( p => p.Name == propertyName );
			if ( found != null )
				return found;
		}

		return null;
	}

	/// <summary>
	///     Finds the setting.
	/// </summary>
	/// <param name="deviceProperty">The setting.</param>
	/// <returns></returns>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to find a certain setting without having to worry about checking for null events on the dictionary values or lists within the holders." )]
	public Tuple<CategorizedPropertyContainer<IDeviceSetting>, DevicePropertyGroup<IDeviceSetting>>? FindSetting( IDeviceSetting deviceProperty )
	{
		foreach ( var category in InternalSettings )
		foreach ( var group in category.PropertyGroups )
			if ( group.Properties.Contains( deviceProperty ) )
				return new Tuple<CategorizedPropertyContainer<IDeviceSetting>, DevicePropertyGroup<IDeviceSetting>>( category, group );

		return null;
	}

	/// <summary>
	///     Gets the property.
	/// </summary>
	/// <typeparam name="T">The type for the property as <see cref="DeviceProperty{T}" />.</typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <returns></returns>
	public DeviceProperty<T> GetProperty<T>( [CallerMemberName] string? propertyName = null ) => ( DeviceProperty<T> ) GetProperty( propertyName );

	/// <summary>
	///     Gets the <see cref="Unit" /> type for a property based on the specified <see cref="Units" />.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to have a consistent way to get a property unit the specified display units." )]
	public Unit GetUnit( IDeviceProperty property, Units displayUnits )
	{
		// Any display unit system outside these three maps to None, rather than throwing.
		var unit = displayUnits switch
		{
			Units.Metric => property.DevicePropertyUnits.MetricUnit,
			Units.English => property.DevicePropertyUnits.EnglishUnit,
			Units.DeviceDefault => property.DevicePropertyUnits.DefaultUnit,
			_ => Unit.None
		};

		return unit;
	}

	#endregion Find Methods

	#region Has Methods

	/// <summary>
	///     Determines whether the container has the specified data source.
	/// </summary>
	/// <param name="dataSource">The data source.</param>
	/// <returns>
	///     <c>true</c> if [has data source] [the specified data source]; otherwise, <c>false</c>.
	/// </returns>
	public bool HasDataSource( IDataSourceProperty dataSource ) => _dataSourceProperties.Contains( dataSource );

	/// <summary>
	///     Determines whether the container has the specified diagnostic.
	/// </summary>
	/// <param name="diagnostic">The diagnostic.</param>
	/// <returns>
	///     <c>true</c> if [has diagnostic] [the specified diagnostic]; otherwise, <c>false</c>.
	/// </returns>
	public bool HasDiagnostic( IDeviceDiagnostic diagnostic )
	{
		foreach ( var category in _diagnosticProperties.Values )
		foreach ( var group in category.PropertyGroups )
		foreach ( var prop in group.Properties )
			if ( prop.Equals( diagnostic ) )
				return true;

		return false;
	}

	/// <summary>
	///     Determines whether the container has the specified property.
	/// </summary>
	/// <param name="property">The property.</param>
	/// <returns>
	///     <c>true</c> if [has diagnostic] [the specified diagnostic]; otherwise, <c>false</c>.
	/// </returns>
	public bool HasInfo( IDeviceProperty property )
	{
		foreach ( var category in _infoProperties.Values )
		foreach ( var group in category.PropertyGroups )
		foreach ( var prop in group.Properties )
			if ( prop.Equals( property ) )
				return true;

		return false;
	}

	/// <summary>
	///     Determines whether the container has registered the specified property.
	/// </summary>
	/// <param name="property">The property.</param>
	/// <returns>
	///     <c>true</c> if [has property] [the specified property]; otherwise, <c>false</c>.
	/// </returns>
	public bool HasProperty( IDeviceProperty property ) => HasProperty( property.Name );

	/// <summary>
	///     Determines whether the container has registered the specified property.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <returns>
	///     <c>true</c> if [has property] [the specified property name]; otherwise, <c>false</c>.
	/// </returns>
	public bool HasProperty( string propertyName ) => _propertiesMap.ContainsKey( propertyName );

	#endregion Has Methods

	#region LogDiagnosticData

	/// <inheritdoc />
	[SuppressMessage(
		"Microsoft.Design",
		"CA1031:DoNotCatchGeneralExceptionTypes",
		Justification = "We don't want diagnostics to be able to crash the program")]
	[SuppressMessage(
		"Microsoft.Naming",
		"CA1725:ParameterNamesShouldMatchBaseDeclaration",
		MessageId = "1#",
		Justification = "Specifying the parameter name that the method overrides")]
	public virtual void LogDiagnosticData()
	{
		if ( DiagnosticLogger == null )
			return;

		var doLog = false;
		// When enabled, the styles Always and DiagnosticsModeOnly log. When disabled, Always and
		// DataCollectionModeOnly log. Any other style never logs.
		if ( IsDiagnosticsEnabled )
		{
			if ( DiagnosticLogger.Style == DiagnosticLoggerStyle.Always ||
				 DiagnosticLogger.Style == DiagnosticLoggerStyle.DiagnosticsModeOnly )
				doLog = true;
		}
		else
		{
			if ( DiagnosticLogger.Style == DiagnosticLoggerStyle.Always ||
				 DiagnosticLogger.Style == DiagnosticLoggerStyle.DataCollectionModeOnly )
				doLog = true;
		}

		if ( !doLog )
			return;

		var diagResults = new Dictionary<string, string>();
		foreach ( var category in Diagnostics )
		foreach ( var group in category.PropertyGroups )
		foreach ( var diag in group.Properties )
			if ( !diagResults.ContainsKey( diag.Name ) )
				diagResults.Add( diag.Name, diag.Formatter.GetValueAsString( diag.Value, PreferredUnits ) );

		DiagnosticLogger.LogData( diagResults );
	}

	#endregion LogDiagnosticData

	#region Diagnostic Notification Methods

	/// <summary>
	///     Notifies that there was an error while querying the device for a property.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="exception">The device query exception.</param>
	/// <exception cref="InvalidOperationException">Unable to notify of device query error.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to notify the device property that there is a notification error without having to worry about checking for null events on the dictionary." )]
	public void NotifyPropertyQueryError( string propertyName, Exception exception )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			// The notify methods report an unregistered name with InvalidOperationException,
			// whereas GetProperty uses ArgumentException.
			throw new InvalidOperationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		property.RaiseQueryError( exception );
	}

	/// <summary>
	///     Notifies the property that there was an setting error while querying the device for setting the property.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <exception cref="InvalidOperationException">Unable to notify of device setting error.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to notify the device property that there is a notification error without having to worry about checking for null events on the dictionary." )]
	public void NotifyPropertySettingError( string propertyName )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			throw new InvalidOperationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		property.RaiseSettingError();
	}

	/// <summary>
	///     Notifies the property that the property setting was saved in the device.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <exception cref="InvalidOperationException">Unable to notify of device setting saved.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to notify the device property that there is a notification error without having to worry about checking for null events on the dictionary." )]
	public void NotifyPropertySettingSaved( string propertyName )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			throw new InvalidOperationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		property.RaiseSettingSaved();
	}

	#endregion Diagnostic Notification Methods

	#region PreviewCoercion

	/// <summary>
	///     Occurs when a <see cref="DeviceProperty" /> requests that a value be coerced due to a validation error.
	/// </summary>
	public event EventHandler<CoercePropertyValueEventArgs>? PreviewCoercion;

	#endregion PreviewCoercion

	#region Register Method Overloads

	/// <summary>
	///     Registers the data source.
	/// </summary>
	/// <param name="deviceProperty">The data source.</param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to register data sources without having to worry about too much extra details like syncronizing notifications." )]
	public void RegisterDataSource( IDataSourceProperty deviceProperty ) =>
		ImmutableInterlocked.Update( ref _dataSourceProperties, l => l.Contains( deviceProperty ) ? l : l.Add( deviceProperty ) );

	/// <summary>
	///     <para>Registers a detached <see cref="DeviceProperty{T}" />.</para>
	///     <para>
	///     A detached property is not registered with the container and therefore does not have any events raised when
	///     it changes. Only when the property is explicitly set in the container can that be done (use <see cref="M:ELBELIA.Devices.ComponentContainer.RegisterProperty``1(``0)" />)
	///     to make it attached to the container.
	///     </para>
	/// <para>
	///     Use this method to register a <see cref="DeviceProperty{T}" /> that does not map to an actual property on the
	///     major container. For example,
	///     many of the <see cref="IDeviceDiagnostic" /> property values are displayed along side of a <see cref="Setting" />
	///     but the setting is polled using a
	///     separate ICommunicationPoller (ie CommunicationPoller or BackgroundCommunicationPoller). Therefore, the diagnostic
	///     property simply
	///     subscribes to PropertyChanged events from the setting and pass through the value change. Since the diagnostic
	///     property is detached, when it is polled it
	///     will not raise the PropertyChanged event. since the backing setting property did not actually change no event is
	///     raised -- however, the UI will update.
	/// </para>
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">The property name</param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <returns>The registered <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	public DeviceProperty<T> RegisterDetachedProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata ) => RegisterDetachedProperty<T>( propertyName, propertyMetadata, null );

	/// <inheritdoc />
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to register diagnostics without having to worry about too much extra details like syncronizing notifications." )]
	public void RegisterDiagnostic( IDeviceDiagnostic deviceProperty, IDevicePropertyPoller? poller, DevicePropertyGrouping grouping )
	{
		var category = FindOrAddCategory( ref _diagnosticProperties, grouping.CategoryName, grouping.CategoryDisplayName, grouping.CategorySortOrder );
		var group = FindOrAddGroup( category, grouping.GroupName, grouping.GroupDisplayName, grouping.GroupSortOrder );

		// A diagnostic that is already in the group is not added twice. RegisterSetting and
		// RegisterInfo do not make this check.
		if ( !group.Properties.Contains( deviceProperty ) )
			group.AddProperty( deviceProperty );

		if ( poller != null )
			ImmutableInterlocked.Update( ref _pollers, l => !l.Contains( poller ) ? l.Add( poller ) : l );
	}

	/// <inheritdoc />
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to register information without having to worry about too much extra details like syncronizing notifications." )]
	public void RegisterInfo( IDeviceProperty deviceProperty, DevicePropertyGrouping grouping )
	{
		var category = FindOrAddCategory( ref _infoProperties, grouping.CategoryName, grouping.CategoryDisplayName, grouping.CategorySortOrder );
		var group = FindOrAddGroup( category, grouping.GroupName, grouping.GroupDisplayName, grouping.GroupSortOrder );
		group.AddProperty( deviceProperty );
	}

	#endregion Register Method Overloads

	#region Set Methods

	/// <summary>
	///     Sets all of the settings that should be operated on.
	/// </summary>
	/// <param name="settingName">Name of the setting.</param>
	/// <param name="value">The value.</param>
	/// <param name="coerce">if set to <c>true</c> [coerce].</param>
	public void SetSetting( string settingName, object? value, bool coerce ) => TrySetPropertyValue( settingName, value, coerce, false );

	/// <summary>
	///     Trys the set property value.
	/// </summary>
	/// <typeparam name="T">The type to set.</typeparam>
	/// <param name="propertyExpression">The property expression.</param>
	/// <param name="value">The value.</param>
	/// <param name="coerce">
	///     <para>if set to <c>true</c> [coerce]. </para>
	///     <para>When coercion is true:</para>
	///     <para>
	///     - The <see cref="PreviewCoercion" /> event is raised during coercion
	///     </para>
	///     The new value will then be set to
	///     the coerced value TWICE if it passes validation.
	///     <para>This is a behavior that cannot be altered.</para>
	/// </param>
	public void TrySetPropertyValue<T>( Expression<Func<T>> propertyExpression, T value, bool coerce = false )
	{
		var name = GetPropertyName( propertyExpression );
		TrySetPropertyValue( name, value, coerce, false );
	}

	/// <summary>
	///     Trys the set property value.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="propertyExpression">The property expression.</param>
	/// <param name="value">The value.</param>
	/// <param name="coerce">
	///     <para>if set to <c>true</c> [coerce]. </para>
	///     <para>When coercion is true:</para>
	///     <para>
	///     - The <see cref="PreviewCoercion" /> event is raised during coercion
	///     </para>
	///     The new value will then be set to
	///     the coerced value TWICE if it passes validation.
	///     <para>This is a behavior that cannot be altered.</para>
	/// </param>
	/// <param name="diagnostic">Sets whether or not the value should be treated as a diagnostic value or not.</param>
	public void TrySetPropertyValue<T>( Expression<Func<T>> propertyExpression, T value, bool coerce, bool diagnostic )
	{
		var name = GetPropertyName( propertyExpression );
		TrySetPropertyValue( name, value, coerce, diagnostic );
	}

	/// <summary>
	/// <para>
	///     Sets the value of the specified property only if the new value property value does not equal the old value of the
	///     device property
	///     (otherwise the device property will not be set)
	/// </para>
	/// <para>
	///     This method supresses any exceptions that may occur during property value validation. If an exception is necessary
	///     to handle please use
	///     <see
	///         cref="M:ELBELIA.Devices.ComponentContainer.TrySetPropertyValue(System.String,System.Object,System.Boolean,System.Boolean,System.Boolean@)" />
	///     .
	/// </para>
	/// </summary>
	/// <param name="propertyName">Name of the property to try setting</param>
	/// <param name="value">The value to try to set the property to</param>
	/// <param name="coerce">
	/// <para>
	///     Whether or not to run the values through coercion.
	/// </para>
	/// <para>
	///     When coercion is <c>true</c>:
	/// </para>
	/// <para>- The <see cref="PreviewCoercion" /> event is raised during coercion</para>
	/// - The new value will then be set to the coerced value TWICE if it passes validation
	/// <para>
	///     This is a behavior that cannot be altered.
	/// </para>
	/// </param>
	/// <param name="diagnostic">Sets whether or not the value should be treated as a diagnostic value or not.</param>
	/// <param name="coerced">
	/// Whether or not coercion was necessary to set the property to the value provided.
	/// </param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to try to set a device property value without having to worry about checking for null events on the dictionary." )]
	public virtual void TrySetPropertyValue( string propertyName, object? value, bool coerce, bool diagnostic, out bool coerced )
	{
		// Reset first so every early return reports no coercion. Only the two coercion branches
		// below can set it to true.
		coerced = false;
		// Setting an unregistered name is logged and ignored here, whereas SetPropertyValue throws
		// InvalidOperationException for the same case.
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			Logger.LogError( string.Format( CultureInfo.InvariantCulture,
					"The {0} property was not registered with the container. Unable to try setting a value.", propertyName ) );

			return;
		}

		// Only PropertyValueValidationException is handled here. Any other exception from
		// TrySetValue propagates to the caller, despite the summary saying exceptions are
		// suppressed.
		try
		{
			property.TrySetValue( value, coerce, diagnostic );
		}
		catch ( PropertyValueValidationException pex )
		{
			if ( coerce )
			{
				Logger.LogWarning(
					"Failed to set {0} with value {1}. '{2}'.  Attempting coercion of value",
					propertyName,
					value,
					pex.Message );

				// Coercion path: listeners on PreviewCoercion get a chance to supply a replacement
				// value by setting Handled and NewValue on the event args.
				var e = new CoercePropertyValueEventArgs( property, value );
				RaisePreviewCoercion( e );

				// The coercion timestamp is restarted whether or not a listener handled the event,
				// so LastCoercionEvent measures time since any coercion attempt.
				_lastCoercion.Restart();
				if ( e.Handled )
				{
					// The replacement value goes back through this same method with coercion still
					// on. If the replacement also fails validation, PreviewCoercion is raised
					// again. This can recurse for as long as listeners keep supplying values that
					// fail validation.
					TrySetPropertyValue( propertyName, e.NewValue, true, diagnostic, out _ );
					coerced = true;
					return;
				}

				// No listener supplied a value, so the original value is passed again with coerce
				// set to true. From here the property's own coercion decides the stored value, and
				// a validation failure here is not caught.
				property.TrySetValue( value, true, diagnostic );
				coerced = true;
			}
			else
			{
				// Without coercion, a validation failure is logged and reported to the property as
				// a query error instead of being thrown to the caller.
				Logger.LogError( "Validation failed while setting a value ({0}) for the {1} property: {2}",
					value, propertyName, pex.Message );

				NotifyPropertyQueryError( propertyName, pex );
			}
		}
	}

	/// <summary>
	///     Sets the value of the specified property only if the new value property value does not equal the old value of the
	///     device property
	///     (otherwise the device property will not be set). In addition, whether or not the value needed to be coerced to
	///     validate is provided.
	///     <para>
	///         This method supresses any exceptions that may occur during property value validation. If an exception is
	///         necessary
	///         to handle please use
	///         <see
	///             cref="M:ELBELIA.Devices.ComponentContainer.TrySetPropertyValue(System.String,System.Object,System.Boolean,System.Boolean,System.Boolean@)" />
	///         .
	///     </para>
	/// </summary>
	/// <typeparam name="T">The typeof to set</typeparam>
	/// <param name="propertyExpression">The property expression of the property to set.</param>
	/// <param name="value">The value to try to set the property to</param>
	/// <param name="coerced">
	/// Whether or not coercion was necessary to set the property to the value provided.
	/// </param>
	public void TrySetPropertyValueWithCoerce<T>( Expression<Func<T>> propertyExpression, T value, out bool coerced )
	{
		var name = GetPropertyName( propertyExpression );
		TrySetPropertyValue( name, value, true, false, out coerced );
	}

	/// <summary>
	/// <para>
	///     Sets the value of the specified property only if the new value property value does not equal the old value of the
	///     device property
	///     (otherwise the device property will not be set)
	/// </para>
	/// </summary>
	/// <param name="property">Name of the property to try setting</param>
	/// <param name="value">The value to try to set the property to</param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to try to set a device property value without having to worry about checking for null events on the dictionary." )]
	public void TrySetPropertyValueWithCoerce( string property, object value ) => TrySetPropertyValue( property, value, true, false );

	#endregion Set Methods

	#region UnRegister Methods

	/// <summary>
	///     Unregisters the data source.
	/// </summary>
	/// <param name="deviceProperty">The data source.</param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to unregister data sources without having to worry about extra details such as syncronizing notifications." )]
	public bool UnregisterDataSource( IDataSourceProperty deviceProperty ) =>
		ImmutableInterlocked.Update( ref _dataSourceProperties, l => l.Remove( deviceProperty ) );

	/// <summary>
	///     Unregisters the specified diagnostic.
	/// </summary>
	/// <param name="deviceProperty">The diagnostic.</param>
	/// <param name="groupings">The group names in which to remove the diagnostic; if not specify will unregister from all groups.</param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to unregister diagnostics without having to worry about extra details such as syncronizing notifications." )]
	public void UnregisterDiagnostic( IDeviceDiagnostic deviceProperty, params DevicePropertyGrouping[] groupings )
	{
		if ( groupings.Length == 0 )
		{
			var found = FindDiagnostic( deviceProperty );
			if ( found != null )
			{
				found.Item2.RemoveProperty( deviceProperty );
				if ( found.Item2.Properties.Count == 0 )
					found.Item1.RemoveGroup( found.Item2 );
			}
		}
		else
		{
			foreach ( var grouping in groupings )
			{
				_diagnosticProperties.TryGetValue( grouping.CategoryName, out var category );
				var group = category?.PropertyGroups.FirstOrDefault( g => g.GroupName == grouping.GroupName );
				// A missing category or group stops the loop. Later groupings in the same call are
				// not processed, unlike in UnregisterSetting.
				if ( group == null )
					return;

				if ( group.Properties.Contains( deviceProperty ) )
					group.RemoveProperty( deviceProperty );
				if ( group.Properties.Count == 0 )
					category!.RemoveGroup( group );
			}
		}
	}

	/// <summary>
	///     Unregisters the specified information.
	/// </summary>
	/// <param name="deviceProperty">The information.</param>
	/// <param name="groupings">The group names in which to remove the diagnostic; if not specify will unregister from all groups.</param>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to unregister information without having to worry about extra details such as syncronizing notifications." )]
	public void UnregisterInfo( IDeviceProperty deviceProperty, params DevicePropertyGrouping[] groupings )
	{
		if ( groupings.Length == 0 )
		{
			var found = FindInfo( deviceProperty );
			if ( found != null )
			{
				found.Item2.RemoveProperty( deviceProperty );
				if ( found.Item2.Properties.Count == 0 )
					found.Item1.RemoveGroup( found.Item2 );
			}
		}
		else
		{
			foreach ( var grouping in groupings )
			{
				// Returns on the first missing category or group, so the remaining groupings are
				// skipped.
				if ( !_infoProperties.TryGetValue( grouping.CategoryName, out var category ) )
					return;

				var group = category.PropertyGroups.FirstOrDefault( g => g.GroupName == grouping.GroupName );
				if ( group == null )
					return;

				if ( group.Properties.Contains( deviceProperty ) )
					group.RemoveProperty( deviceProperty );
				if ( group.Properties.Count == 0 )
					category.RemoveGroup( group );
			}
		}
	}

	/// <summary>
	///     Unregisters the specified property.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <exception cref="ArgumentException">
	///     <paramref name="propertyName" /> was not registered with the parent
	///     container.
	/// </exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to unregister device properties without having to worry about extra details such as syncronizing notifications." )]
	public void UnregisterProperty( string propertyName )
	{
		// Throws ArgumentException if the name is not registered, before any handlers are
		// detached.
		var property = GetProperty( propertyName );

		UnregisterProperty( property );
	}

	/// <summary>
	///     Unregisters the specified property.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="propertyExpression">The property expression.</param>
	/// <exception cref="ArgumentException">
	///     <paramref name="propertyExpression" /> was not registered with the parent
	///     container.
	/// </exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to unregister device properties without having to worry about extra details such as syncronizing notifications." )]
	public void UnregisterProperty<T>( Expression<Func<T>> propertyExpression )
	{
		var name = GetPropertyName( propertyExpression );
		UnregisterProperty( name );
	}

	#endregion UnRegister Methods

	#region Protected Methods

	/// <summary>
	/// Disables pollers to cease the background pollers from polling while diagnostics are disabled.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to disable pollers without having to worry about extra details such as syncronizing notifications." )]
	protected internal virtual Task DisablePollers() => _pollers.ForEachAsync( p => new ValueTask( p.Disable() ) );

	/// <summary>
	/// Enables pollers to resume background pollers from polling after diagnostics or disabled.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to disable pollers without having to worry about extra details such as syncronizing notifications." )]
	protected internal virtual Task EnablePollers() => _pollers.ForEachAsync( p => new ValueTask( p.Enable() ) );

	/// <summary>
	/// Gets the value of a property.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <returns></returns>
	protected internal T GetValue<T>( [CallerMemberName] string? propertyName = null ) => GetPropertyValue<T>( propertyName );

	/// <summary>
	/// Sets the value of a property.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="value">The value.</param>
	/// <param name="propertyName">Name of the property.</param>
	protected internal void SetValue<T>( T value, [CallerMemberName] string? propertyName = null ) => SetPropertyValue( propertyName, value );

	/// <summary>
	/// Tries to set a property.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="value">The value.</param>
	/// <param name="coerce">if set to <c>true</c> [coerce].</param>
	/// <param name="propertyName">Name of the property.</param>
	protected internal void TrySetValue<T>( T value, bool coerce = false, [CallerMemberName] string? propertyName = null ) => TrySetPropertyValue( propertyName, value, coerce, false );

	#endregion Protected Methods

	#region Diagnostic polling throttle methods

	/// <summary>
	///     Gets the diagnostic polling throttle, in milliseconds, for the property with the specified property name. -1 means
	///     that diagnostic polling on the property is not throttled and can occur on every communication poll.
	/// </summary>
	/// <returns></returns>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to get the current diagnostic polling throttle without having to worry about checking for null events on the dictionary." )]
	protected int GetDiagnosticPollingThrottle( string propertyName )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var deviceProperty ) )
		{
			// Returns the throttle in milliseconds, where -1 means no throttling.
			throw new ArgumentException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		return deviceProperty.PollThrottle;
	}

	/// <summary>
	///     Gets the value of the property or the <see langword="default" /> if the property is not registered on this
	///     container.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="propertyExpression">The property expression.</param>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to get the property value without having to worry about extra details such as syncronizing notifications." )]
	protected T GetPropertyValue<T>( Expression<Func<T>> propertyExpression )
	{
		var name = GetPropertyName( propertyExpression );
		return GetPropertyValue<T>( name );
	}

	/// <summary>
	///     Gets the value of the property or the <see langword="default" /> if the property is not registered on this
	///     container.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <returns></returns>
	/// <exception cref="T:System.InvalidOperationException"></exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to get the property value without having to worry about extra details such as syncronizing notifications." )]
	protected virtual T GetPropertyValue<T>( string propertyName )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var property ) )
		{
			throw new InvalidOperationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		var val = property.Value;
		// A null value returns default(T), for example 0 for int. A non-null value of another type
		// throws InvalidCastException.
		if ( val == null )
			return default!;

		// This reads property.Value a second time, so it can see a newer value than the one
		// checked for null above.
		return ( T ) property.Value;
	}

	/// <summary>
	///     Handles the diagnostic disable timeout.
	/// </summary>
	protected virtual void HandleDiagnosticDisableTimeout() { }

	/// <summary>
	///     Raises the DevicePropertyChanged event.
	/// </summary>
	/// <param name="deviceProperty">The <see cref="IDeviceProperty" /> that has changed.</param>
	/// <param name="oldValue">The old value of the device property changed.</param>
	/// <param name="newValue">The new value of the device property changed.</param>
	protected async ValueTask RaiseDevicePropertyChanged( IDeviceProperty deviceProperty, object? oldValue,
		object? newValue ) =>
		await RaiseDevicePropertyChanged( new DevicePropertyChangedEventArgs( deviceProperty, oldValue, newValue ) );

	/// <summary>
	///     Raises the DevicePropertyChanged event.
	/// </summary>
	/// <param name="e">The <see cref="DevicePropertyChangedEventArgs" /> related to the device property change event.</param>
	protected virtual async ValueTask RaiseDevicePropertyChanged( DevicePropertyChangedEventArgs e )
	{
		// Only names already present are updated, so raising a change for an unregistered property
		// does not add it to the map.
		ImmutableInterlocked.Update( ref _previousValues,
			d => d.ContainsKey( e.Property.Name ) ? d.SetItem( e.Property.Name, e.NewValue ) : d );

		// InvokeAsync awaits the asynchronous handlers. With no subscribers the event field is
		// null, and this relies on the DotNext extension treating that as a no-op.
		await DevicePropertyChanged.InvokeAsync( this, e );
	}

	/// <summary>
	/// Raise the <see cref="PreviewCoercion" /> event and provide the user a chance to provide a value to coerce the value to due to a validation error.
	/// </summary>
	/// <param name="e">The <see cref="CoercePropertyValueEventArgs" />.</param>
	protected virtual void RaisePreviewCoercion( CoercePropertyValueEventArgs e ) => PreviewCoercion?.Invoke( this, e );

	/// <summary>
	/// Raises the <see cref="SettingsChanged" /> event.
	/// </summary>
	protected virtual async ValueTask RaiseSettingsChanged() => await SettingsChanged.InvokeAsync( this, new AsyncEventArgs() );

	/// <summary>
	/// Raises the <see cref="SettingsSaved" /> event.
	/// </summary>
	protected virtual async ValueTask RaiseSettingsSaved() => await SettingsSaved.InvokeAsync( this, new AsyncEventArgs() );

	/// <summary>
	/// <para>Registers an alias of the property with the specified property name, recreating the <see cref="DevicePropertyMetadata" /> and reusing the <see cref="DevicePropertyValueMetadata" />, <see cref="DevicePropertySyncMode" /> and <typeparamref name="T" />of the alias.</para>
	/// <para>The new property is "detached" from the container.
	/// </para>
	/// <para>
	/// </para>
	/// </summary>
	/// <typeparam name="T">Type of property being aliased.</typeparam>
	/// <param name="propertyName">The property name</param>
	/// <param name="propertyMetadata">The property metadata (UI data)</param>
	/// <param name="sourceProperty">The source property</param>
	/// <param name="syncMode">The <see cref="DevicePropertySyncMode" /></param>
	/// <returns>The registered alias <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterAlias<T>( string propertyName, DevicePropertyMetadata propertyMetadata, DeviceProperty sourceProperty,
		DevicePropertySyncMode syncMode )
	{
		// Copy the existing property value metadata of the source property
		var propertyValueMetadata =
			new DevicePropertyValueMetadata( sourceProperty.Validator, sourceProperty.Formatter, sourceProperty.QueryFunc, sourceProperty.DevicePropertyUnits );

		// Delegate to the full alias register method with the newly created property value metadata
		return RegisterAlias<T>( propertyName, propertyMetadata, sourceProperty, syncMode, propertyValueMetadata );
	}

	/// <summary>
	/// <para>Registers an alias of the property with its own set of <see cref="DevicePropertyMetadata" /> and <see cref="DevicePropertyValueMetadata" /> while reusing the <see cref="DevicePropertySyncMode" /> and <typeparamref name="T" />of the alias.</para>
	/// <para>The new property is "detached" from the container.
	/// </para>
	/// <para>
	/// </para>
	/// </summary>
	/// <typeparam name="T">Type of property being aliased.</typeparam>
	/// <param name="propertyName">The property name</param>
	/// <param name="propertyMetadata">The property metadata (UI data)</param>
	/// <param name="sourceProperty">The source property</param>
	/// <param name="syncMode">The <see cref="DevicePropertySyncMode" /></param>
	/// <param name="propertyValueMetadata">The property value metadata (validation, formatting, etc.)</param>
	/// <returns>The registered alias <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	///     <para>
	///     <para>- OR - </para>
	///         The <see cref="DevicePropertyUnits.DefaultUnit" /> of <paramref name="sourceProperty"/> does not match the <see cref="DevicePropertyUnits.DefaultUnit"/> set in the <paramref name="propertyValueMetadata"/>
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterAlias<T>( string propertyName, DevicePropertyMetadata propertyMetadata, DeviceProperty sourceProperty, DevicePropertySyncMode syncMode, DevicePropertyValueMetadata propertyValueMetadata )
	{
		if ( propertyValueMetadata == null )
			throw new ArgumentNullException( nameof( propertyValueMetadata ) );

		// Aliases must share the source's default unit, because the sync copies raw values between
		// the two properties without converting units.
		if ( propertyValueMetadata.DevicePropertyUnits.DefaultUnit != sourceProperty.DevicePropertyUnits.DefaultUnit )
			throw new ArgumentException( "The default unit for the target property must match the default unit for the source property" );

		// Create a new property based on the source property with the same value retrieval and validation
		var syncProperty = RegisterDetachedProperty<T>( propertyName, propertyMetadata, propertyValueMetadata );

		// Create and register a sync item
		var sync = new DevicePropertySync( syncProperty, sourceProperty, syncMode );
		// Syncs are kept only so UnregisterAlias can find and dispose them. Nothing else in this
		// class reads the list.
		ImmutableInterlocked.Update( ref _propertySyncs, l => l.Add( sync ) );

		return syncProperty;
	}

	/// <summary>
	///     <para>Registers a detached <see cref="DeviceProperty{T}" />.</para>
	///     <para>
	///     A detached property is not registered with the container and therefore does not have any events raised when
	///     it changes. Only when the property is explicitly set in the container can that be done to make it attached to the container.
	///     </para>
	/// <para>
	///     Use this method to register a <see cref="DeviceProperty{T}" /> that does not map to an actual property on the
	///     major container. For example,
	///     many of the <see cref="IDeviceDiagnostic" /> property values are displayed along side of a <see cref="Setting" />
	///     but the setting is polled using a
	///     separate ICommunicationPoller (ie CommunicationPoller or BackgroundCommunicationPoller). Therefore, the diagnostic
	///     property simply subscribes to PropertyChanged events from the setting and pass through the value change. Since the diagnostic
	///     property is detached, when it is polled it will not raise the PropertyChanged event. since the backing setting property did not actually change no event is
	///     raised -- however, the UI will update.
	/// </para>
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyExpression">A lambda function for the property we are trying on registering.</param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <returns>The registered <see cref="DeviceProperty" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyExpression" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyExpression" /> was already registered with the parent container. Only unregistered
	///         properties
	///         can be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterDetachedProperty<T>( Expression<Func<T>> propertyExpression,
		DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata )
	{
		var propertyName = GetPropertyName( propertyExpression );
		return RegisterDetachedProperty<T>( propertyName, propertyMetadata, propertyValueMetadata );
	}

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata ) =>
		RegisterProperty<T>( propertyName, propertyName, propertyMetadata, null );

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">The name of the class property.</param>
	/// <param name="backingPropertyName">
	///     The name of the property to reflect on to determine the type to register. Sometimes the
	///     property name does not match the container property name.
	/// </param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterProperty<T>( string propertyName, string backingPropertyName,
		DevicePropertyMetadata propertyMetadata ) => RegisterProperty<T>( propertyName, backingPropertyName, propertyMetadata, null );

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata,
		DevicePropertyValueMetadata? propertyValueMetadata ) => RegisterProperty<T>( propertyName, propertyName, propertyMetadata, propertyValueMetadata );

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyExpression">
	///     An expression in the form ()=>PropertyName. This is evaluated to get the name and type of
	///     the container property registered.
	/// </param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyExpression" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyExpression" /> was already registered with the parent container. Only unregistered
	///         properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	/// <exception cref="ArgumentNullException">The <paramref name="propertyExpression"/> argument was <see langword="null"/>.</exception>
	protected DeviceProperty<T> RegisterProperty<T>( Expression<Func<T>> propertyExpression,
		DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata )
	{
		var property = GetPropertyName( propertyExpression );

		return RegisterProperty<T>( property, property, propertyMetadata, propertyValueMetadata );
	}

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyExpression">
	///     An expression in the form ()=>PropertyName. This is evaluated to get the name and type of
	///     the container property registered.
	/// </param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <param name="defaultValue">The default value.</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyExpression" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyExpression" /> was already registered with the parent container. Only unregistered
	///         properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	/// <exception cref="ArgumentNullException">The <paramref name="propertyExpression"/> argument was <see langlword="null"/>.</exception>
	protected DeviceProperty<T> RegisterProperty<T>( Expression<Func<T>> propertyExpression,
		DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata, T defaultValue )
	{
		var property = GetPropertyName( propertyExpression );

		return RegisterProperty<T>( property, property, propertyMetadata, propertyValueMetadata, defaultValue );
	}

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyExpression">
	///     An expression in the form ()=>PropertyName. This is evaluated to get the name and type of
	///     the backing property registered.
	/// </param>
	/// <param name="propertyName">
	///     The name of the class property.  Sometimes the
	///     property name does not match the container property name.
	/// </param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	/// <exception cref="ArgumentNullException">The <paramref name="propertyExpression"/> argument was <see langlword="null"/>.</exception>
	protected DeviceProperty<T> RegisterProperty<T>( Expression<Func<T>> propertyExpression, string propertyName,
		DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata propertyValueMetadata )
	{
		var property = GetPropertyName( propertyExpression );

		return RegisterProperty<T>( propertyName, property, propertyMetadata, propertyValueMetadata );
	}

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">The name of the class property.</param>
	/// <param name="backingPropertyName">
	///     The name of the property to reflect on to determine the type to register. Sometimes the
	///     property name does not match the container property name.
	/// </param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterProperty<T>( string propertyName, string backingPropertyName,
		DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata ) =>
		RegisterProperty<T>( propertyName, backingPropertyName, propertyMetadata, propertyValueMetadata, default );

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <param name="defaultValue">The default value.</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterProperty<T>( string propertyName, DevicePropertyMetadata propertyMetadata,
		DevicePropertyValueMetadata propertyValueMetadata, T defaultValue ) => RegisterProperty<T>( propertyName, propertyName, propertyMetadata, propertyValueMetadata, defaultValue );

	/// <summary>
	///     Registers the property.
	/// </summary>
	/// <typeparam name="T">Type of property being registered.</typeparam>
	/// <param name="propertyName">The name of the class property.</param>
	/// <param name="backingPropertyName">
	///     The name of the property to reflect on to determine the type to register. Sometimes the
	///     property name does not match the container property name.
	/// </param>
	/// <param name="propertyMetadata">The property meta data (UI data)</param>
	/// <param name="propertyValueMetadata">The property value meta data (validation, formatting, etc.)</param>
	/// <param name="defaultValue">The default value.</param>
	/// <returns>The registered <see cref="DeviceProperty{T}" />.</returns>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected DeviceProperty<T> RegisterProperty<T>( string propertyName, string backingPropertyName,
		DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata? propertyValueMetadata, T defaultValue )
	{
		if ( propertyMetadata == null )
			throw new ArgumentNullException( nameof( propertyMetadata ) );

		var type = typeof( T );
		// Validation uses the backing name, which may differ from the registered name. The
		// already-registered check in ValidateProperty also uses the backing name, so a duplicate
		// under a different propertyName is not caught there.
		ValidateProperty( backingPropertyName, type );

		// This creates the property without a parent. The parent is assigned afterwards by
		// RegisterProperty.
		var property = CreateProperty<T>( propertyName, propertyMetadata, propertyValueMetadata, defaultValue );
		RegisterProperty( property );
		return property;
	}

	/// <summary>
	/// Sets the diagnostic polling throttle, in milliseconds, for the property with the specified property name. -1 means
	///     that diagnostic polling on the property is not throttled and can occur on every communication poll.
	/// </summary>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> was not registered with the parent container.</para>
	/// </exception>
	/// <exception cref="ArgumentException"><paramref name="propertyName" /> was not registered with the parent container.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to set the diagnostic polling throttle without having to worry about checking for null events on the dictionary." )]
	protected void SetDiagnosticPollingThrottle( string propertyName, int interval )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var deviceProperty ) )
		{
			throw new ArgumentException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		// The interval is stored without checks, so values below -1 are accepted as given.
		deviceProperty.PollThrottle = interval;
	}

	/// <summary>
	///     Sets the property.
	/// </summary>
	/// <exception cref="InvalidOperationException"><paramref name="propertyName" /> was not registered with the parent container.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to set a device property value without having to worry about checking for null events on the dictionary." )]
	protected void SetPropertyValue<T>( Expression<Func<T>> propertyExpression, T value )
	{
		var name = GetPropertyName( propertyExpression );
		SetPropertyValue( name, value );
	}

	/// <summary>
	///     Sets the property.
	/// </summary>
	/// <exception cref="InvalidOperationException"><paramref name="propertyName" /> was not registered with the parent container.</exception>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses to set a device property value without having to worry about checking for null events on the dictionary." )]
	protected void SetPropertyValue( string propertyName, object? value ) => SetPropertyValue( propertyName, value, false );

	/// <summary>
	/// Sets the property value.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="value">The value.</param>
	/// <param name="diagnostic">Sets whether or not the value should be treated as a diagnostic value or not.</param>
	/// <exception cref="InvalidOperationException">The <paramref name="propertyName"/> argument was not registered with the parent container.</exception>
	protected virtual void SetPropertyValue( string propertyName, object? value, bool diagnostic )
	{
		if ( !_propertiesMap.TryGetValue( propertyName, out var deviceProperty ) )
		{
			throw new InvalidOperationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_GetProperty_The_device_property___0___is_not_registered_with_the_container_,
					propertyName ) );
		}

		// Unlike TrySetPropertyValue, validation exceptions from SetValue reach the caller.
		deviceProperty.SetValue( value, diagnostic );
	}

	/// <summary>
	///     Sets up diagnostic logger.
	/// </summary>
	[SuppressMessage(
		"Microsoft.Design",
		"CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
		Justification =
			"This method is provided as a convenient way for subclasses generate a logger with the correct diagnostic names (header) without having to worry about letting the logger know about the diagnostic changes." )]
	protected virtual void SetupDiagnosticLogging()
	{
		if ( DiagnosticLogger == null )
			return;

		if ( Diagnostics == null )
			return;

		// The same name can be added more than once if a diagnostic appears in several groups.
		// Whether duplicates matter is up to the logger.
		foreach ( var category in Diagnostics )
		foreach ( var group in category.PropertyGroups )
		foreach ( var diagnostic in group.Properties )
			DiagnosticLogger.AddDiagnosticNameToHeader( diagnostic.Name );
	}

	/// <summary>
	/// Unregisters an alias of the property with the specified property name, recreating the <see cref="DevicePropertyMetadata" /> and reusing the <see cref="DevicePropertyValueMetadata" />, <see cref="DevicePropertySyncMode" /> and <typeparamref name="T" />of the alias..
	/// </summary>
	/// <param name="propertyName">Name of the property to be unregistered</param>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="propertyName" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="propertyName" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected void UnregisterAlias( string propertyName )
	{
		// The sync lookup is by this property's name. A property registered without an alias is
		// still unregistered, because a missing sync is tolerated.
		var syncProperty = GetProperty( propertyName );
		UnregisterAlias( syncProperty );
	}

	/// <summary>
	/// Unregisters an alias of the specified property, this will find and dispose of the <see cref="DeviceProperty" />'s to stop syncing events.
	/// </summary>
	/// <param name="property">The property to be unregistered</param>
	/// <exception cref="ArgumentException">
	///     <para><paramref name="property" /> does not exist on the major device container.</para>
	///     <para>- OR - </para>
	///     <para>
	///         <paramref name="property" /> was already registered with the parent container. Only unregistered properties
	///         can
	///         be registered.
	///     </para>
	/// </exception>
	protected void UnregisterAlias( DeviceProperty property )
	{
		if ( property == null )
			throw new ArgumentNullException( nameof( property ) );

		DevicePropertySync? syncProperty = null;
		// The update delegate may run several times under contention. syncProperty is reassigned
		// on each run, so after the call it holds the match from the attempt that was applied.
		ImmutableInterlocked.Update( ref _propertySyncs,
			l =>
			{
				syncProperty = l.FirstOrDefault( s => s.TargetProperty.Name == property.Name );
				if ( syncProperty == null )
					return l;

				return l.Remove( syncProperty );
			} );

		// The sync object is disposed after it has been removed from the list, so no other caller
		// can find and use a disposed sync through the list.
		syncProperty?.Dispose();

		// The alias property is unregistered after its sync is disposed, so the sync no longer
		// pushes values into a property that has been detached.
		UnregisterProperty( property );
	}

	#endregion Protected Methods

	#region Private Methods

	private void OnPreviewDevicePropertyCoercion( object? sender, CoercePropertyValueEventArgs e )
	{
		// Property-level coercion requests are forwarded unchanged to the container's
		// PreviewCoercion listeners, with the container as sender.
		RaisePreviewCoercion( e );
	}

	/// <summary>
	///     Validates the meta data against the device.
	/// </summary>
	/// <param name="propertyName">Name of the property to validate.</param>
	/// <param name="propertyType">Type of the property to validate.</param>
	/// <exception cref="ArgumentException">
	///     Occurs when any of the meta data is invalid. This exception is generated at
	///     startup generally and should be fixed in the code should it occur.
	/// </exception>
	/// <exception cref="ArgumentNullException">Occurs when any of the arguments are null.</exception>
	private void ValidateProperty( string propertyName, Type propertyType )
	{
		if ( string.IsNullOrEmpty( propertyName ) )
			throw new ArgumentNullException( nameof( propertyName ) );

		if ( propertyType == null )
			throw new ArgumentNullException( nameof( propertyType ) );

		// Check that the property is registered as a property on the underlying device
		var otherProperty = GetType().GetProperty( propertyName );
		if ( otherProperty == null )
		{
			throw new DevicePropertyRegistrationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_ValidateProperty_The__0__property_does_not_exist_on_the__1__type_,
					propertyName,
					GetType().Name ) );
		}

		// check that the property type of the generic match the device property passed in
		if ( propertyType != otherProperty.PropertyType )
		{
			throw new DevicePropertyRegistrationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_ValidateProperty_The_type__0__does_not_match_the_type_of_the__1__property__which_is__2__,
					propertyType,
					propertyName,
					otherProperty.PropertyType ) );
		}

		// Double check the property was not registered already
		if ( _propertiesMap.ContainsKey( propertyName ) )
		{
			throw new DevicePropertyRegistrationException(
				string.Format(
					CultureInfo.InvariantCulture,
					Properties.Resource.ComponentContainer_ValidateProperty_The__0__property_is_already_registered_,
					propertyName ) );
		}
	}

	/// <summary>
	/// Handler for ValueReceived on every registered property. It records the received value as the
	/// new previous value, then raises DevicePropertyChanged only when the value actually differs
	/// from what was stored. Because this is an async void handler, an exception thrown after the
	/// first await cannot be caught by the code that raised ValueReceived.
	/// </summary>
	private async void WhenDevicePropertyValueReceived( object sender, DevicePropertyValueReceivedEventArgs e )
	{
		if ( !( sender is IDeviceProperty deviceProperty ) )
			return;

		var added = false;
		object? previous = null;
		// The update delegate can run more than once if another thread swaps the dictionary
		// between the read and the compare-exchange. So added and previous are reassigned on every
		// attempt, and only the values from the attempt that wins are seen after the call returns.
		ImmutableInterlocked.Update( ref _previousValues, d =>
		{
			if ( !d.ContainsKey( deviceProperty.Name ) )
			{
				added = true;
				return d.Add( deviceProperty.Name, e.Value );
			}

			previous = d[deviceProperty.Name];
			return d.SetItem( deviceProperty.Name, e.Value );
		} );

		// A name missing from the previous-values map means the property raised ValueReceived
		// without going through RegisterProperty, which seeds the map. The event is still raised,
		// with a null old value, so listeners see the first value.
		if ( added )
		{
			Logger.LogWarning( "Received a value from {0} which may be a property that was not correctly registered", deviceProperty.Name );
			// The change notification is handed to the event args so that the sender can observe
			// when listeners have finished, rather than this handler completing on its own
			// schedule.
			await e.HandleAsync( () => RaiseDevicePropertyChanged( deviceProperty, null, e.Value ) );
			return;
		}

		// A null stored value followed by a non-null value counts as a change. Two nulls in a row
		// do not, and neither does a non-null value that Equals the stored one. For example, 5
		// then 5 raises nothing, null then 5 raises once, and 5 then null raises once through the
		// next branch.
		if ( previous == null && e.Value != null )
		{
			await e.HandleAsync( () => RaiseDevicePropertyChanged( deviceProperty, previous, e.Value ) );
		}
		else if ( previous != null && !previous.Equals( e.Value ) )
		{
			await e.HandleAsync( () => RaiseDevicePropertyChanged( deviceProperty, previous, e.Value ) );
		}
	}

	#endregion Private Methods
}
