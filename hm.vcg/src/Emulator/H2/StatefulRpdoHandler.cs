/*
 * Maps incoming RPDO bytes onto the attribute-marked properties of a subclass. The constructor
 * caches PdoByteAttribute properties by byte index and PdoFlagAttribute properties by byte and bit
 * index, then seeds a name-keyed value store with 0 or false for each. Process compares every
 * mapped byte and bit with the store, records any changes, and queues setter calls for writable
 * properties; the setters run only after the whole payload is read. Property getters read the
 * store through GetValueOrDefault or GetValueOrNull, whose CallerMemberName default supplies the
 * calling property's name.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    using Microsoft.Extensions.Logging;

    public abstract class StatefulRpdoHandler
    {
        /// <summary>
        /// Keyed by property name; each value is held boxed, together with the static type it was
        /// stored as.
        /// </summary>
        private readonly Dictionary<string, Tuple<Type, object>> _propertyValues = new();
        private Dictionary<int, PropertyInfo> _pdoByteProperties;
        private Dictionary<Tuple<int, int>, PropertyInfo> _pdoFlagProperties;

        protected StatefulRpdoHandler(ILogger<StatefulRpdoHandler> logger)
        {
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The cache must be built before RestoreDefaults, which walks it.
            this.BuildReflectionCache();
            this.RestoreDefaults();
        }

        protected ILogger<StatefulRpdoHandler> Logger { get; }

        /// <summary>
        /// Returns default(T) for a name that was never stored. Unboxing to a type other than the
        /// stored one, such as reading a byte as an int, throws InvalidCastException.
        /// </summary>
        public T GetValueOrDefault<T>([CallerMemberName] string property = null)
            where T : struct
        {
            if (this._propertyValues.TryGetValue(property, out var tuple))
            {
                return (T)tuple.Item2;
            }
            return default;
        }

        /// <summary>
        /// RestoreDefaults stores every mapped property, so null appears only for names that are
        /// neither mapped nor set through SetValue.
        /// </summary>
        public T? GetValueOrNull<T>([CallerMemberName] string property = null)
            where T : struct
        {
            if (this._propertyValues.TryGetValue(property, out var tuple))
            {
                return (T)tuple.Item2;
            }
            return null;
        }

        /// <summary>
        /// Reads bytes from index 0 to the end of the payload; properties mapped past its length
        /// keep their values. Setters are queued instead of called inline, so when any setter runs
        /// the store already holds the whole new payload, and a setter that reads another mapped
        /// property sees that property's new value.
        /// </summary>
        public void Process(byte[] data)
        {
            var byteIndex = 0;

            Queue<Action> actions = [];

            while (byteIndex < data.Length)
            {
                var currentByte = data[byteIndex];
                for (var bitIndex = 0; bitIndex < 8; bitIndex++)
                {
                    // Each bit scans the entire flag cache, and several properties may share one
                    // bit; each of them is handled.
                    foreach (var prop in this._pdoFlagProperties.Where(p => p.Key.Item1 == byteIndex && p.Key.Item2 == bitIndex).Select(p => p.Value))
                    {
                        var flagSet = (currentByte & (1 << bitIndex)) != 0;
                        // Compares with the store, not with the property, so each change is acted
                        // on once. For example, if byte 0x05 arrives twice, flags on bits 0 and 2
                        // are queued only the first time.
                        if (this.GetValueOrNull<bool>(prop.Name) != flagSet)
                        {
                            SetValue(flagSet, prop.Name);
                            // Read-only mapped properties still get their stored value updated, so
                            // their getters can return it.
                            if (prop.CanWrite)
                            {
                                // flagSet and prop are fresh for each iteration, so each queued
                                // closure keeps its own values.
                                actions.Enqueue(() =>
                                {
                                    this.Logger.LogDebug("PDO {Property} flag set {Flag}", prop.Name, flagSet);
                                    prop.SetValue(this, flagSet);
                                });
                            }
                        }
                    }
                }
                foreach (var pdoByteProperty in this._pdoByteProperties.Where(p => p.Key == byteIndex).Select(p => p.Value))
                {
                    if (this.GetValueOrNull<byte>(pdoByteProperty.Name) != currentByte)
                    {
                        SetValue(currentByte, pdoByteProperty.Name);
                        if (pdoByteProperty.CanWrite)
                        {
                            actions.Enqueue(() =>
                            {
                                this.Logger.LogDebug("PDO {Property} byte set {Byte}", pdoByteProperty.Name, currentByte);
                                pdoByteProperty.SetValue(this, currentByte);
                            });
                        }
                    }
                }

                byteIndex++;
            }

            // Setters run in payload order, and for the same index the flag properties run before
            // the byte properties.
            foreach (var action in actions)
            {
                action();
            }
        }

        /// <summary>
        /// Overwrites any earlier value under that name; a null or empty name throws
        /// ArgumentException.
        /// </summary>
        public void SetValue<T>(T value, [CallerMemberName] string property = null)
        {
            if (string.IsNullOrEmpty(property))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(property));
            }
            this._propertyValues[property] = new Tuple<Type, object>(typeof(T), value);
        }

        private void BuildReflectionCache()
        {
            this._pdoByteProperties = this.GetType().BuildPropertyReflectionCache<int, PdoByteAttribute>(
                attr => attr.ByteIndex
                );
            this._pdoFlagProperties = this.GetType().BuildPropertyReflectionCache<Tuple<int, int>, PdoFlagAttribute>(
                attr => new Tuple<int, int>(attr.ByteIndex, attr.BitIndex)
                );
        }

        private void RestoreDefaults()
        {
            foreach (var prop in this._pdoByteProperties.Values)
            {
                SetValue<byte>(0, prop.Name);
            }
            foreach (var prop in this._pdoFlagProperties.Values)
            {
                SetValue<bool>(false, prop.Name);
            }
        }
    }
}
