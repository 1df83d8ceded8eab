/*
 * Hosts a Python script as a device. The constructor wraps the script engine and prepares a
 * settings file. LoadPlugin then sets up the engine, creates a scope, runs the header and the
 * script file, instantiates the script class and refreshes settings. Host callbacks such as
 * locale, key presses, data paths and save or refresh are forwarded to script methods the script
 * may leave out; TryExecuteMethod looks each one up and caches the result by name. Properties the
 * script registers are tied to script members, so values they receive are copied back into the
 * instance. The property setters publish wrapped values as scope variables, so ScriptScope must
 * exist before they are set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using static ELBELIA.Plugins.Scripting.ScriptDataModule;
using IronPython.Runtime;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;

namespace ELBELIA.Plugins.Scripting
{
    /// <summary>
    /// Abstract base; derived types can override ConfigureEngine, ConfigureScope,
    /// GetScriptInstance, ValidateScript and RegisterScriptProperty to change how the script is
    /// loaded and checked.
    /// </summary>
    public abstract class ScriptedPlugin : Device, IScriptable, ILocalizable, IMapDataConsumer, ICollectionAware, IKeyHandler, IDataStorer
    {
        public override string ImagePath => AppIcon.PythonPlugin.ToString();

        /// <summary>
        /// Order matters: the image searches try extensions in this order and stop at the first one
        /// with a match, so a jpg wins over a png of the same base name.
        /// </summary>
        [Localizable(false)]
        private readonly List<string> _imageExtensions = new(new[] { "jpg", "jpeg", "png", "bmp", "gif" });

        /// <summary>
        /// Always handed to the engine, ahead of the configured assemblies; LoadAssemblies joins
        /// the two lists with Union, so a name in both is loaded once.
        /// </summary>
        private readonly List<string> _baseAssemblies = new()
        {
            "WindowsBase",
            "ELBELIA.Plugins",
            "ELBELIA.Alta.Core",
            "System.Numerics"
        };
        
        /// <summary>
        /// Every property whose ValueReceived event this plugin subscribed to, kept so
        /// DisposeAsyncCore can unsubscribe each one.
        /// </summary>
        private readonly List<DeviceProperty> _attachedSettings;

        private readonly ILoggerFactory _loggerFactory;

        private readonly string _name;

        private readonly SimpleSettingsStore _settingsStore;

        /// <summary>
        /// Maps a device property's Name to the script member that mirrors it. Dictionary.Add
        /// throws on a duplicate key, so registering the same property name twice fails.
        /// </summary>
        private readonly Dictionary<string, string> _settingVariableMap;

        /// <summary>
        /// Per method name, whether the current script instance has that member.
        /// CreateScriptInstance clears it because a new instance may define different members.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _methodExistsMap = new();

        /// <summary>
        /// Names of the scope variables the host publishes, followed by the names of script methods
        /// it calls if present; a script opts into a callback by defining a method with exactly
        /// that name.
        /// </summary>
        private const string DataExtractorMemberName = "data_extractor";
        private const string DataPositionMemberName = "data_position";
        /// <summary>
        /// Builds an exact file-name search pattern, e.g. plugin name "MyPlugin" and extension
        /// "png" give "MyPlugin.png".
        /// </summary>
        private const string FileSearchFormat = "{0}.{1}";
        private const string HandleChangedSettingMethodName = "handle_changed_setting";
        private const string HandleKeyPressMethodName = "handle_key_press";
        private const string IdentifiersMemberName = "identifiers";
        private const string MapContextMemberName = "map_context";
        private const string RefreshSettingsMethodName = "refresh_settings";
        private const string SaveSettingMethodName = "save_settings";
        private const string SetDataPathMethodName = "set_data_path";
        private const string SetLocaleMethodName = "set_locale";
        private const string SetMapSettingStoreMethodName = "set_map_setting_store";
        private const string SetupForCollectMethodName = "setup_for_collect";

        private DataPosition _dataPosition;
        private IMapDataExtractor _extractor;
        private IdentifierConfiguration _identifiers;
        /// <summary>
        /// Makes sure the script's initialize() runs only once per plugin object, even if
        /// CreateScriptInstance runs again.
        /// </summary>
        private bool _initialized;
        private MapProjectContext _mapContext;
        /// <summary>
        /// Filled from the script's version member in ValidateScript; null until the plugin is
        /// loaded.
        /// </summary>
        private string _version;

        protected ScriptedPlugin(
            PluginConfiguration pluginConfiguration,
            ScriptEngine scriptEngine,
            ScriptConfiguration scriptConfiguration,
            ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            PluginConfiguration = pluginConfiguration ?? throw new ArgumentNullException("pluginConfiguration");
            ScriptConfiguration = scriptConfiguration ?? throw new ArgumentNullException("scriptConfiguration");
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException("loggerFactory");

            // The device name is the script file's name without its extension, e.g. a path ending
            // in "sensor.py" gives "sensor"; a null or empty result stops construction.
            _name = Path.GetFileNameWithoutExtension(PluginConfiguration.GetAssemblyPath());
            if (string.IsNullOrEmpty(_name))
            {
                throw new InvalidOperationException(ELBELIA.Alta.Properties.Resource.ScriptedPlugin_ScriptedPlugin_The_device_name_cannot_be_null_);
            }

            // The header is created empty here and filled by ConfigureEngine during LoadPlugin.
            EngineWrapper = new ScriptEngineWrapper(scriptEngine);
            ScriptHeader = EngineWrapper.CreateHeader();

            _attachedSettings = new List<DeviceProperty>();
            _settingVariableMap = new Dictionary<string, string>();

            // Settings live in Settings/settings.conf under the configuration root; the folder is
            // created first so the store has a place to write.
            var configurationRoot = Path.Combine(pluginConfiguration.ConfigurationRoot, "Settings");
            var settingsPath = Path.Combine(configurationRoot, "settings.conf");

            if (!Directory.Exists(configurationRoot))
            {
                Directory.CreateDirectory(configurationRoot);
            }

            _settingsStore = new SimpleSettingsStore(settingsPath);
        }

        public override string Name => _name;

        public PluginConfiguration PluginConfiguration { get; }

        public ScriptConfiguration ScriptConfiguration { get; }

        public override string Version => _version;

        /// <summary>
        /// Dynamic, so script members are resolved at runtime; assigned in CreateScriptInstance.
        /// </summary>
        protected dynamic ScriptInstance { get; private set; }

        /// <summary>
        /// Null until LoadPlugin creates it; the setters of DataPosition, Identifiers, Extractor
        /// and MapContext dereference it.
        /// </summary>
        protected ScriptScopeWrapper ScriptScope { get; private set; }

        #region IScriptable Members

        public DataPosition DataPosition
        {
            get => _dataPosition;
            set
            {
                // The scope variable is set before the field, so if SetVariable throws the field
                // keeps its old value. A null value is published as null rather than wrapped.
                ScriptScope.SetVariable(DataPositionMemberName, value == null ? null : new ScriptDataPosition(value));
                _dataPosition = value;
            }
        }

        public IdentifierConfiguration Identifiers
        {
            get => _identifiers;
            set
            {
                ScriptScope.SetVariable(IdentifiersMemberName, value == null ? null : new ScriptIdentifierConfiguration(value));
                _identifiers = value;
            }
        }

        /// <summary>
        /// Runs on the thread pool. Script exceptions are raised as error events instead of being
        /// thrown, because TryExecuteMethod calls ExecuteMethod with raiseErrorInsteadOfThrowing
        /// set to true.
        /// </summary>
        public Task SetupForCollect()
        {
            return Task.Run(() => TryExecuteMethod(SetupForCollectMethodName));
        }

        public void SetDataPath(string path)
        {
            TryExecuteMethod(SetDataPathMethodName, path);
        }

        /// <summary>
        ///     Sets the setting store that will be used by this plugin.
        /// </summary>
        public virtual void SetMapSettingStore(IMapSettingStore settingStore)
        {
            TryExecuteMethod(SetMapSettingStoreMethodName, settingStore);
        }

        /// <summary>
        /// The header imports Key and ModifierKeys, so the script can compare the arguments against
        /// those enums.
        /// </summary>
        public void HandleKeyPress(Key key, ModifierKeys modifierKeys)
        {
            TryExecuteMethod(HandleKeyPressMethodName, key, modifierKeys);
        }

        public void SetLocale(string localeName)
        {
            TryExecuteMethod(SetLocaleMethodName, localeName);
        }

        #endregion

        #region IDataProvider Members

        public IMapDataExtractor Extractor {
            get => _extractor;
            set
            {
                ScriptScope.SetVariable(DataExtractorMemberName, value == null ? null : new ScriptMapDataExtractor(value));
                _extractor = value;
            }
        }

        #endregion

        #region IMapDataConsumer Members

        public MapProjectContext MapContext
        {
            get => _mapContext;
            set
            {
                ScriptScope.SetVariable(MapContextMemberName, value == null ? null : new ScriptMapContext(value));
                _mapContext = value;
            }
        }
        #endregion

        public ScriptEngineWrapper EngineWrapper { get; }

        public ScriptHeader ScriptHeader { get; }

        protected internal Bitmap FindImage()
        {
            // Select is lazy, so the search stops at the first extension that has a matching file,
            // and only that file is loaded. Returns null when no extension matches.
            return _imageExtensions.Select(imageExtension =>
                    PluginConfiguration.FileSystem.Directory.GetFiles(PluginConfiguration.PluginRoot, string.Format(FileSearchFormat, new object[] { PluginConfiguration.PluginManifest.PluginName, imageExtension })))
                .Where(images => images.Length > 0)
                .Select(images =>
                    (Bitmap)Image.FromFile(images[0]))
                .FirstOrDefault();
        }

        public void AddModulePath(string path)
        {
            EngineWrapper.AddModulePath(path);
        }

        /// <summary>
        /// Blocks the calling thread; scripts reach it as delay().
        /// </summary>
        public void Delay(int millisecondsTimeout)
        {
            System.Threading.Thread.Sleep(millisecondsTimeout);
        }

        /// <summary>
        /// Order matters. Assemblies and module paths must be set before any import runs, and
        /// script_host must be in the scope before the header binds aliases to it. The header runs
        /// before the script file, and the file must define the class before an instance can be
        /// made. Failures here are rethrown rather than raised as events.
        /// </summary>
        public virtual async Task LoadPlugin()
        {
            ConfigureEngine();

#pragma warning disable IDE0008 // Use explicit type
            var scope = EngineWrapper.CreateScope();
#pragma warning restore IDE0008 // Use explicit type

            ScriptScope = scope;
            ConfigureScope();

            // The header comes from EngineWrapper.CreateHeader in the constructor; this guards
            // against a null result.
            if (ScriptHeader != null)
            {
                //run the header in which we've added some handy extras
                WrapExecution(() => ScriptHeader.Execute(scope), false);
            }

            WrapExecution(() =>
            {
                //compile the script
                var script = EngineWrapper.CreateScriptSourceFromFile(PluginConfiguration.GetAssemblyPath());
                // Executing the file defines the script class in the scope, where
                // GetScriptInstance later looks it up by ScriptClassName.
                script.Execute(scope);
            }, false);

            // Ensures the folder behind config_root exists before the script's initialize() can
            // use it.
            if (!Directory.Exists(PluginConfiguration.ConfigurationRoot))
            {
                Directory.CreateDirectory(PluginConfiguration.ConfigurationRoot);
            }

            await CreateScriptInstance();
        }

        public void RaiseScriptError(string message)
        {
            // Errors a script reports can be neither aborted nor retried.
            var args = new ELBELIA.Devices.ErrorEventArgs(message)
            {
                CanAbort = false,
                CanRetry = false
            };

            RaiseErrorOccurred(args);
        }

        public void RaiseScriptWarning(string message)
        {
            var args = new WarningEventArgs(message);
            RaiseWarningOccurred(args);
        }

        public void RegisterScriptDataSource<T>(
            string variableName,
            string propertyName,
            DevicePropertyMetadata propertyMetadata,
            DevicePropertyValueMetadata propertyValueMetadata,
            params DevicePropertyGrouping[] diagnosticsGroupings)
        {
            var property = RegisterScriptProperty<T>(variableName, propertyName, propertyMetadata, propertyValueMetadata);
            // Marks the property as a data source, then adds one diagnostic grouping per element;
            // a null groupings array adds none.
            property.AsDataSource();

            if (diagnosticsGroupings != null)
            {
                foreach (var grouping in diagnosticsGroupings)
                {
                    property.AsDiagnostic(grouping);
                }
            }
        }

        public void RegisterScriptDataSourceSafe<T>(
            string variableName,
            string propertyName,
            DevicePropertyMetadata propertyMetadata,
            DevicePropertyValueMetadata propertyValueMetadata,
            params DevicePropertyGrouping[] diagnosticsGroupings)
        {
            // Forwards every argument unchanged; the header's register_data_source alias is bound
            // to this method.
            RegisterScriptDataSource<T>(variableName, propertyName, propertyMetadata, propertyValueMetadata, diagnosticsGroupings);
        }

        public void RegisterScriptDependency<T>(
            string variableName,
            string propertyName,
            string dependentPropertyName,
            DevicePropertyMetadata propertyMetadata,
            DevicePropertyValueMetadata propertyValueMetadata,
            params DevicePropertyGrouping[] diagnosticsGroupings)
        {
            var property = RegisterScriptProperty<T>(variableName, propertyName, propertyMetadata, propertyValueMetadata);
            // The dependent property is looked up by name when this call runs.
            property.AsDependency(GetProperty(dependentPropertyName));

            if (diagnosticsGroupings != null)
            {
                foreach (var grouping in diagnosticsGroupings)
                {
                    property.AsDiagnostic(grouping);
                }
            }
        }

        public void RegisterScriptDependencySafe<T>(
            string variableName,
            string propertyName,
            string dependentPropertyName,
            DevicePropertyMetadata propertyMetadata,
            DevicePropertyValueMetadata propertyValueMetadata,
            params DevicePropertyGrouping[] diagnosticsGroupings)
        {
            RegisterScriptDependency<T>(variableName, propertyName, dependentPropertyName, propertyMetadata, propertyValueMetadata, diagnosticsGroupings);
        }

        public void RegisterScriptSetting<T>(
            string variableName,
            string propertyName,
            DevicePropertyMetadata propertyMetadata,
            params DevicePropertyGrouping[] groupings)
        {
            // Overload with no value metadata; it passes null for it.
            RegisterScriptSetting<T>(variableName, propertyName, propertyMetadata, null, groupings);
        }

        public void RegisterScriptSetting<T>(
            string variableName,
            string propertyName,
            DevicePropertyMetadata propertyMetadata,
            DevicePropertyValueMetadata propertyValueMetadata,
            params DevicePropertyGrouping[] groupings)
        {
            // With no groupings the property is still registered and tied to the script member,
            // but AsSetting is never called.
            var property = RegisterScriptProperty<T>(variableName, propertyName, propertyMetadata, propertyValueMetadata);
            if (groupings != null)
            {
                foreach (var grouping in groupings)
                {
                    property.AsSetting(grouping);
                }
            }
        }

        public void RegisterScriptSettingSafe<T>(
            string variableName,
            string propertyName,
            DevicePropertyMetadata propertyMetadata,
            DevicePropertyValueMetadata propertyValueMetadata,
            params DevicePropertyGrouping[] groupings)
        {
            // Forwards every argument unchanged; the header's register_setting alias is bound to
            // this method.
            RegisterScriptSetting<T>(variableName, propertyName, propertyMetadata, propertyValueMetadata, groupings);
        }

        public void UpdateProperty(string propertyName, object value)
        {
            var property = GetProperty(propertyName);
            // A name with no registered property is ignored, so update_property calls from scripts
            // fail silently.
            if (property == null)
            {
                return;
            }

            property.SetValue(value);
        }

        protected virtual void ConfigureEngine()
        {
            // Assemblies load first so the header imports from ELBELIA and System namespaces can
            // resolve.
            LoadAssemblies();

            // Add the script directory
            EngineWrapper.AddModulePath(ScriptConfiguration.ScriptDirectory);
            // Configured module paths are added after the script directory.
            foreach (var path in ScriptConfiguration.ModulePaths)
            {
                EngineWrapper.AddModulePath(path);
            }

            // Python imports that run in every script scope before the script file, so scripts can
            // use these names without importing them.
            ScriptHeader.Add("from System.Windows.Input import Key, ModifierKeys");
            ScriptHeader.Add("from ELBELIA.Devices.Scripting import CycleScriptType, DeviceScriptStatus");
            ScriptHeader.Add("from ELBELIA.Devices.DeviceProperties import *");
            ScriptHeader.Add("from ELBELIA.Devices.Actuators import *");
            ScriptHeader.Add("from ELBELIA.Devices import *");
            ScriptHeader.Add("from ELBELIA.Plugins import *");
            ScriptHeader.Add("import json");
            ScriptHeader.Add("from scriptutil import *");
            ScriptHeader.Add("from scriptdata import *");
            // Aliases bound to methods on script_host, which ConfigureScope puts in the scope
            // before the header runs.
            ScriptHeader.Add("register_setting = script_host.RegisterScriptSettingSafe");
            ScriptHeader.Add("register_data_source = script_host.RegisterScriptDataSourceSafe");
            ScriptHeader.Add("register_dependency = script_host.RegisterScriptDependencySafe");
            ScriptHeader.Add("register_property = script_host.RegisterScriptProperty");
            ScriptHeader.Add("raise_error = script_host.RaiseScriptError");
            ScriptHeader.Add("raise_warning = script_host.RaiseScriptWarning");
            ScriptHeader.Add("update_property = script_host.UpdateProperty");
            ScriptHeader.Add("delay = script_host.Delay");
            ScriptHeader.Add("simulate_remote_enter = Simulation.PressRemoteEnter");
            // The plugin's own header is added last, after the built-in lines.
            ScriptHeader.Add(ScriptConfiguration.Header);

            // The plugin root is added last, after the script directory and configured paths.
            AddModulePath(PluginConfiguration.PluginRoot);
        }

        protected virtual void ConfigureScope()
        {
            // Each variable is set with raiseErrorInsteadOfThrowing false, so any failure aborts
            // loading.
            WrapExecution(() => ScriptScope.SetVariable("script_host", this), false);
            WrapExecution(() => ScriptScope.SetVariable("logger", _loggerFactory.CreateScriptLogger()), false);
            WrapExecution(() => ScriptScope.SetVariable("settings", _settingsStore), false);
            WrapExecution(() => ScriptScope.SetVariable("plugin_root", PluginConfiguration.PluginRoot), false);
            WrapExecution(() => ScriptScope.SetVariable("config_root", PluginConfiguration.ConfigurationRoot), false);
        }

        protected Task CreateScriptInstance()
        {
            // Cleared first so method lookups are checked again against the new instance.
            _methodExistsMap.Clear();
            // ScriptInstance is assigned before initialize() runs, so register_* calls made from
            // initialize can read the instance's current member values.
            ScriptInstance = GetScriptInstance();

            if (!_initialized)
            {
                // Called directly, not through TryExecuteMethod, so it is not treated as an
                // optional callback the way the others are.
                EngineWrapper.ExecuteAndWrap(() => ScriptInstance.initialize());
                _initialized = true;
            }

            ValidateScript(ScriptScope);

            if (ScriptInstance == null)
            {
                throw new InvalidOperationException(ELBELIA.Alta.Properties.Resource.ScriptedPlugin_CreateScriptInstance_Unable_to_instantiate_device);
            }

            // Returns the settings refresh task, which LoadPlugin awaits.
            return RefreshSettings();
        }

        protected override Task DisableDevice()
        {
            return Task.CompletedTask;
        }

        protected override ValueTask DisposeAsyncCore()
        {
            // Unsubscribes from every attached property and empties both maps, so no setting
            // change reaches the script after disposal.
            foreach (var setting in _attachedSettings)
            {
                setting.ValueReceived -= WhenSettingValueChanges;
            }

            _attachedSettings.Clear();
            _settingVariableMap.Clear();

            return base.DisposeAsyncCore();
        }

        protected override Task<bool> EnableDevice()
        {
            return Task.FromResult(true);
        }

        protected object ExecuteMethod(string methodName, bool raiseErrorInsteadOfThrowing = false, params object[] parameters)
        {
            object returnValue = null;
            // If an error is raised as an event instead of thrown, returnValue stays null.
            WrapExecution(() => returnValue = EngineWrapper.InvokeMember(ScriptInstance, methodName, parameters), raiseErrorInsteadOfThrowing);
            return returnValue;
        }

        protected T ExecuteMethod<T>(string methodName, bool raiseErrorInsteadOfThrowing, params object[] parameters)
        {
            object returnValue = null;
            WrapExecution(() => returnValue = EngineWrapper.InvokeMember(ScriptInstance, methodName, parameters), raiseErrorInsteadOfThrowing);
            // A direct cast, so a script returning a value of another type throws
            // InvalidCastException here, outside WrapExecution. A null result gives default(T).
            return returnValue == null ? default : (T)returnValue;
        }

        /// <summary>
        /// Looks up the script class by ScriptClassName and calls it, which in Python constructs an
        /// instance.
        /// </summary>
        protected virtual object GetScriptInstance()
        {
            dynamic scope = ScriptScope.GetVariable(PluginConfiguration.PluginManifest.ScriptClassName);
            return scope();
        }

        protected virtual T GetVariable<T>(ScriptScope scope, string name)
        {
            // Returns default(T) when the scope has no variable of that name.
            var found = scope.TryGetVariable<T>(name, out var variable);
            if (found)
            {
                return variable;
            }

            return default;
        }

        protected override async Task RefreshSettingsCore()
        {
            // The store is reloaded from the file first, so refresh_settings sees current values
            // before the base refresh runs.
            _settingsStore.refresh();
            TryExecuteMethod(RefreshSettingsMethodName);
            await base.RefreshSettingsCore();
        }

        /// <summary>
        /// For example, a member named "threshold" holding 5 gives the new property the value 5. If
        /// the property later receives 7, WhenSettingValueChanges sets the member to 7 and calls
        /// handle_changed_setting.
        /// </summary>
        protected virtual DeviceProperty RegisterScriptProperty<T>(string variableName, string propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata propertyValueMetadata)
        {
            // An empty name is rejected the same way as null.
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentNullException("variableName");
            }

            var property = RegisterDetachedProperty<T>(propertyName, propertyMetadata, propertyValueMetadata);
            _settingVariableMap.Add(property.Name, variableName);
            _attachedSettings.Add(property);
            property.ValueReceived += WhenSettingValueChanges;

            // The value is copied only if the instance has the member; otherwise the property
            // keeps its default value.
            if (EngineWrapper.TryGetMember(ScriptInstance, variableName, out object variable))
            {
                property.SetValue(variable);
            }

            return property;
        }

        protected override async Task SaveSettingsCore()
        {
            // The store is written after save_settings runs, so values written by the script
            // during that call are saved.
            TryExecuteMethod(SaveSettingMethodName);
            _settingsStore.save();
            await base.SaveSettingsCore();
        }

        protected bool TryExecuteMethod(string methodName, params object[] parameters)
        {
            // Discards the return value; the result only says whether the method exists.
            return TryExecuteMethod(methodName, out _, parameters);
        }

        protected bool TryExecuteMethod(string methodName, out object returnValue, params object[] parameters)
        {
            bool methodFound;
            if (!_methodExistsMap.ContainsKey(methodName))
            {
                // The first lookup result for a name is cached; later calls read it from the map
                // and do not query the instance again.
                methodFound = EngineWrapper.TryGetMember(ScriptInstance, methodName, out object _);
                _methodExistsMap.TryAdd(methodName, methodFound);
            }
            else
            {
                methodFound = _methodExistsMap[methodName];
            }

            // The return value reports whether the method exists, not whether it ran without
            // errors; script exceptions are raised as error events.
            if (methodFound)
            {
                returnValue = ExecuteMethod(methodName, true, parameters);
            }
            else
            {
                returnValue = null;
                // The warning is logged on every call to a missing method, not only on the first
                // lookup.
                LogMissingMethod(methodName);
            }

            return methodFound;
        }

        /// <summary>
        /// Same lookup and caching as the object overload; the result is cast to T inside
        /// ExecuteMethod&lt;T&gt;.
        /// </summary>
        protected bool TryExecuteMethod<T>(string methodName, out T returnValue, params object[] parameters)
        {
            bool methodFound;
            if (!_methodExistsMap.ContainsKey(methodName))
            {
                methodFound = EngineWrapper.TryGetMember(ScriptInstance, methodName, out object _);
                _methodExistsMap.TryAdd(methodName, methodFound);
            }
            else
            {
                methodFound = _methodExistsMap[methodName];
            }

            if (methodFound)
            {
                returnValue = ExecuteMethod<T>(methodName, true, parameters);
            }
            else
            {
                returnValue = default(T);
                LogMissingMethod(methodName);
            }

            return methodFound;
        }

        protected T TryGetMethod<T>(ScriptScope scope, string name)
        {
            // Throws rather than returning a flag: any failure to get the variable becomes a
            // DeviceLoadException naming the method and the script path, with the original error
            // as the inner exception.
            try
            {
                return scope.GetVariable<T>(name);
            }
            catch (Exception ex)
            {
                var message = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    ELBELIA.Alta.Properties.Resource.ScriptedPlugin_TryGetMethod_The__0__method_could_not_be_found_in_the__1__script_,
                    name, PluginConfiguration.GetAssemblyPath());

                throw new DeviceLoadException(message, ex);
            }
        }

        protected virtual void ValidateScript(ScriptScopeWrapper scope)
        {
            // Reading version with raiseErrorInsteadOfThrowing false means a script without a
            // version member fails to load.
            WrapExecution(() => _version = ScriptInstance.version, false);
        }

        /// <summary>
        /// Every exception is either rethrown unchanged, or logged and turned into an error event
        /// that can be neither aborted nor retried; in that second case the caller carries on.
        /// </summary>
        protected void WrapExecution(Action action, bool raiseErrorInsteadOfThrowing = false)
        {
            try
            {
                EngineWrapper.ExecuteAndWrap(action);
            }
            catch (Exception ex)
            {
                if (raiseErrorInsteadOfThrowing)
                {
                    Logger.LogError(ex);

                    var message = string.Format(System.Globalization.CultureInfo.InvariantCulture, ELBELIA.Alta.Properties.Resource.ScriptedPlugin_WrapExecution_An_error_occurred_while_executing_a_script_action_on_the__0__device_, Name);
                    RaiseErrorOccurred(new ELBELIA.Devices.ErrorEventArgs(message, ex)
                    {
                        CanAbort = false,
                        CanRetry = false
                    });
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// For each extension in order: if the plugin root has matches, one whose full path
        /// contains Name is preferred, otherwise the first; if the root has none, the Resources
        /// folder is searched. Example: root holds only icon.png and Resources holds pic.jpg; since
        /// jpg is tried first, Resources/pic.jpg is returned.
        /// </summary>
        private string FindImagePath()
        {
            foreach (var imageExtension in _imageExtensions)
            {
                var searchPattern = $"*.{imageExtension}";
                var images = Directory.GetFiles(PluginConfiguration.PluginRoot, searchPattern);

                if (images.Length > 0)
                {
                    // If more than one image can be found, the image containing the device name will be used.
                    // This can happen if there are more than one image with different extensions.
                    if (images.Length > 1)
                    {
                        foreach (var image in images)
                        {
                            if (image.Contains(Name))
                            {
                                return image;
                            }
                        }
                    }

                    return images[0];
                }

                if (Directory.Exists(Path.Combine(PluginConfiguration.PluginRoot, "Resources")))
                {
                    // Resources exist within a device folder, so we can check that
                    images = Directory.GetFiles(Path.Combine(PluginConfiguration.PluginRoot, "Resources"), searchPattern);
                    if (images.Length > 0)
                    {
                        return images[0];
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Loads the base and configured assemblies into the script engine, preferring already loaded ones.
        /// </summary>
        private void LoadAssemblies()
        {
            // Assemblies already loaded in the current domain are matched by simple name, and the
            // first match is used.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var assembliesToAdd = new List<Assembly>();
            var assembliesNotFoundNames = new List<string>();
            
            //iterate through all the collection assembly names, grabbing the assembly objects from the array
            foreach (var assemblyName in _baseAssemblies.Union(ScriptConfiguration.Assemblies))
            {
                var assembly =
                    assemblies.FirstOrDefault(a => a.GetName().Name == assemblyName);

                if (assembly != null)
                {
                    assembliesToAdd.Add(assembly);
                    continue;
                }

                assembliesNotFoundNames.Add(assemblyName);
            }
            // Assemblies already loaded are handed over as objects before the remaining names are
            // passed as strings.
            foreach (var assembly in assembliesToAdd)
            {
                EngineWrapper.LoadAssembly(assembly);
            }

            // Names not found among the loaded assemblies are passed to the engine as strings.
            foreach (var assemblyName in assembliesNotFoundNames)
            {
                EngineWrapper.LoadAssembly(assemblyName);
            }
        }

        private void LogMissingMethod(string method)
        {
            Logger.LogWarning("Method {0} does not exist in {1} script.", method, Name);
        }

        /// <summary>
        /// A sender that is not a DeviceProperty is ignored. Unmapped properties do not change any
        /// member, but handle_changed_setting is still called with the property name.
        /// </summary>
        private void WhenSettingValueChanges(object sender, DevicePropertyValueReceivedEventArgs e)
        {
            var prop = sender as DeviceProperty;
            if (prop == null)
            {
                return;
            }

            if (_settingVariableMap.ContainsKey(prop.Name))
            {
                EngineWrapper.SetMember(ScriptInstance, _settingVariableMap[prop.Name], e.Value);
            }

            TryExecuteMethod(HandleChangedSettingMethodName, prop.Name);
        }
    }
}
