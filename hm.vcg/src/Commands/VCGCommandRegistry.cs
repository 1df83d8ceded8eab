using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    /// The command registry for the VCG device.
    /// </summary>
    public class VCGCommandRegistry
        : IVCGCommandRegistry
    {
        private readonly ConcurrentDictionary<int, IVCGCommand> _registeredCommands = new ConcurrentDictionary<int, IVCGCommand>();

        /// <summary>
        /// Gets the <see cref="IVCGCommand"/> with the specified key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public IVCGCommand this[int key] => _registeredCommands[key];

        /// <summary>
        /// Synchronously retrieves a registered command of type T.
        /// </summary>
        /// <typeparam name="T">The command type.</typeparam>
        /// <returns>A command of the matching type.</returns>
        public T Get<T>() where T : IVCGCommand
            => _registeredCommands.Values.OfType<T>().FirstOrDefault();
            
        /// <summary>
        /// Gets a command of type T with the specified key.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key.</param>
        /// <returns>A command of type T.</returns>
        public T Get<T>(int key) where T : IVCGCommand
            => (T)(_registeredCommands[key]);

        /// <summary>
        /// Registers the command instance.
        /// </summary>
        /// <typeparam name="T">An implementing type of <see cref="IVCGCommand"/>.</typeparam>
        /// <param name="command">The 'T' command instance.</param>
        /// <returns>The 'T' command instance.</returns>
        public T RegisterCommand<T>(T command) where T : IVCGCommand
        {
            // Re-registering a command whose key is present succeeds only when it Equals the
            // stored one. The stored instance stays in the dictionary even though the argument is
            // returned.
            if (_registeredCommands.TryGetValue(command.CommandKey, out IVCGCommand existingCommand))
            {
                if (!Equals(existingCommand, command))
                    throw new ArgumentException(string.Format(Properties.Resources.VCGCommandRegistry_RegisterCommand__0__cannot_be_registered_with_command_key__1__because__2__is_already_registered_using_that_key, command, command.CommandKey, existingCommand));

                // the commands are for all intents identical, so just return the given one
                return command;
            }

            // Check and add are not atomic. A concurrent add of the same key can win, and this
            // TryAdd then silently returns false, so the returned command may not be the stored
            // one.
            _registeredCommands.TryAdd(command.CommandKey, command);
            return command;
        }

        /// <summary>
        /// Gets an enumerator of command interfaces for enumerating them.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<IVCGCommand> GetEnumerator() => _registeredCommands.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Unregisters the specified command from the dictionary.
        /// </summary>
        /// <param name="command">The command object to remove from the dictionary.</param>
        public void UnregisterCommand(IVCGCommand command) => _registeredCommands.TryRemove(command.CommandKey, out _);

        /// <summary>
        /// Returns a value indicating if the command is already registered.
        /// </summary>
        /// <param name="command">The command to test.</param>
        /// <returns>True if the command was already registered. False otherwise.</returns>
        public bool IsRegistered(IVCGCommand command) => _registeredCommands.ContainsKey(command.CommandKey);
    }
}
