/*
 * Turns three caller-supplied delegates into an IPluginCreator, so a plugin can be created, torn
 * down and given its services without writing a creator class. Each interface method forwards
 * straight to its delegate and returns that delegate's result.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;

namespace ELBELIA.Plugins
{
    public class AnonymousPluginCreator : IPluginCreator
    {
        private readonly Func<PluginConfiguration, Task<IEnableable?>> _createFunction;
        private readonly Func<Task> _destroyAction;
        private readonly Action<IPluginServiceRegistrar> _registerAction;

        public AnonymousPluginCreator(Func<PluginConfiguration, Task<IEnableable?>> createFunction,
            Func<Task> destroyAction, Action<IPluginServiceRegistrar> registerAction)
        {
            // Each delegate is checked once here, so later calls invoke it without a null check. A
            // null argument throws ArgumentNullException naming that argument.
            _createFunction = createFunction ?? throw new ArgumentNullException(nameof(createFunction));
            _destroyAction = destroyAction ?? throw new ArgumentNullException(nameof(destroyAction));
            _registerAction = registerAction ?? throw new ArgumentNullException(nameof(registerAction));
        }

        /// <summary>
        /// Only the configuration reaches the delegate; serviceProvider is not used.
        /// </summary>
        public Task<IEnableable?> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            return _createFunction(configuration);
        }

        public Task DestroyPlugin()
        {
            return _destroyAction();
        }

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            _registerAction(serviceRegistrar);
        }

        /// <summary>
        /// No configuration data is offered; this property is always null.
        /// </summary>
        public ImmutableDictionary<string, object>? ConfigurationData => null;
    }
}
