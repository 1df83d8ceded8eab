/*
 * Keeps data readings for one observer and one data type, grouped by counter value. Each counter
 * gets its own H2Data, which holds property values keyed by property name plus a flush flag and a
 * minimum-weight flag. AddData creates the container for a new counter on first use and then
 * forwards to it. GetData reads from a given counter or, when none is given, from the highest
 * counter held. Reset empties every counter, and reads then return null until data arrives again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.VCG
{
    internal class H2DataStore
    {
        private readonly ILogger _logger;
		private readonly ILoggerFactory _loggerFactory;
		private readonly ConcurrentDictionary<int, H2Data> _dataMap = new ConcurrentDictionary<int, H2Data>();

		public H2DataStore(int observer, GrainGageDataType type, ILoggerFactory loggerFactory)
        {
            Observer = observer;
			DataType = type;
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			_logger = _loggerFactory.CreateLogger<H2DataStore>();
		}

        public int Count => _dataMap.Count;
        /// <summary>
        /// This is the largest counter key held, with 0 passed as the fallback for an empty map.
        /// </summary>
        public int CurrentCounter => _dataMap.MaxOrDefault(m => m.Key, 0);
        public GrainGageDataType DataType { get; }
        public int Observer { get; }

        public void AddData(IDeviceProperty property, int counter, object value, bool? isFlush = null, bool? minimumWeightSatisfied = null)
        {
			if (!_dataMap.ContainsKey(counter))
            {
                _logger.LogDebug("Creating data property container for {0} {1} observer {2}", DataType, counter, Observer);
				// TryAdd returns false if the counter was added in the meantime, so the existing
				// container is kept and the indexer below still finds it.
				_dataMap.TryAdd(counter, new H2Data(this, counter, _loggerFactory.CreateLogger<H2Data>()));
            }

            var data = _dataMap[counter];
			data.AddData(property, value, isFlush, minimumWeightSatisfied);
        }

        public object? GetData(IDeviceProperty property, int? counter = null)
        {
            if (_dataMap.IsEmpty)
            {
                return null;
            }

			// With no counter given, the largest key is read, e.g. keys 3 and 7 read from 7. An
			// explicit counter that is absent yields null.
			if (_dataMap.TryGetValue(counter ?? _dataMap.Keys.Max(), out var data))
			{
				return data.GetData(property);
			}
			return null;
        }

        /// <summary>
        /// Null means no data exists for this counter, which is distinct from false.
        /// </summary>
        public bool? IsFlushData(int counter)
        {
            if (_dataMap.TryGetValue(counter, out var data))
            {
                return data.IsFlushData;
            }
            return null;
        }

		public bool? MinimumWeightSatisfied(int counter)
		{
			if (_dataMap.TryGetValue(counter, out var data))
			{
				return data.MinimumWeightSatisfied;
			}
			return null;
		}

		public void Reset()
        {
            if (_dataMap.Count > 0)
            {
                _logger.LogDebug("Clearing {0} {1} data values for observer {2} upon reset", _dataMap.Count, DataType, Observer);
            }
			_dataMap.Clear();
        }

        /// <summary>
        /// Holds one counter's values keyed by property name, with the two flags stored beside them
        /// and copied identity from the parent store.
        /// </summary>
        public class H2Data
        {
            private readonly Dictionary<string, object> _dataValues = new Dictionary<string, object>();
            private readonly ILogger _logger;

            public H2Data(H2DataStore parent, int counter, ILogger<H2Data> logger)
            {
                Observer = parent.Observer;
				DataType = parent.DataType;
                Counter = counter;
				_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			}

			public int Counter { get; }
			public GrainGageDataType DataType { get; }
			public bool? IsFlushData { get; set; }
            public bool? MinimumWeightSatisfied { get; set; }
			public int Observer { get; }

			public void AddData(IDeviceProperty property, object value, bool? isFlush = null, bool? minimumWeightSatisfied = null)
            {
				// The flags are updated before the value. A null flag argument leaves the stored
				// flag as it was.
				InvalidateFlush(isFlush);
				InvalidateMinimumWeightSatisfied(minimumWeightSatisfied);

                // The reference check comes first, then object.Equals, so equal boxed values such
                // as two boxed 5s are not treated as a replacement. Only a truly different value
                // is logged as a warning and overwrites the old one.
                bool added = false;
                if (!_dataValues.ContainsKey(property.Name))
                {
                    _dataValues.Add(property.Name, value);
                    added = true;
                }
                else if ((_dataValues[property.Name] != value) && !object.Equals(_dataValues[property.Name], value))
                {
                    _logger.LogWarning("Replacing {0} {1} {2} on observer {3} with {4}. Discarding {5}", DataType, Counter, property.Name, Observer, value, _dataValues[property.Name]);
					_dataValues[property.Name] = value;
                    added = true;
                }

				// The display-unit formatting runs only when the value changed and debug logging
				// is on, which avoids conversion work otherwise.
				if (!added || !_logger.IsEnabled(LogLevel.Debug))
                {
                    return;
                }

                string dataValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(property, value);
                string dataUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(property.DevicePropertyUnits);
                _logger.LogDebug("Received {0} {1} {2} data: {3} {4}", DataType, Counter, property.Name, dataValue, dataUnits);
            }

            /// <summary>
            /// Stored values take precedence. IsFlush and MinWeightNotSatisfied fall back to the
            /// flags only when no value is stored under that name.
            /// </summary>
            public object? GetData(IDeviceProperty property)
            {
                if (_dataValues.TryGetValue(property.Name, out var value))
                {
                    return value;
                }
                else if (property.Name.Equals("IsFlush"))
                {
                    return IsFlushData;
                }
                else if (property.Name.Equals("MinWeightNotSatisfied"))
				{
					// Negating a nullable bool keeps null as null, so an unreported flag reads as
					// null and true reads as false.
					return !MinimumWeightSatisfied;
				}
				_logger.LogDebug("{0} {1} {2} data for observer {3} does not exist", DataType, Counter, property.Name, Observer);
				return null;
			}

            /// <summary>
            /// Null means not reported and changes nothing. A non-null value that differs from the
            /// earlier one is logged but still overwrites it, so the last report wins.
            /// </summary>
            private void InvalidateFlush(bool? isFlush)
            {
                if (isFlush == null)
                {
                    return;
                }

                if (IsFlushData != null)
                {
                    if (IsFlushData != isFlush)
                    {
                        _logger.LogWarning("{0} data previously indicated flush {1} but has changed to {2}", DataType, IsFlushData, isFlush);
                    }
                }

                IsFlushData = isFlush;
			}

            private void InvalidateMinimumWeightSatisfied(bool? minimumWeightSatisfied)
            {
                if (minimumWeightSatisfied == null)
                {
                    return;
                }

                if (MinimumWeightSatisfied != null && MinimumWeightSatisfied != minimumWeightSatisfied)
                {
                    _logger.LogWarning("{0} data previously indicated minimum weight satisfied: {1} but has changed to: {2}", DataType, MinimumWeightSatisfied, minimumWeightSatisfied);
                }

                MinimumWeightSatisfied = minimumWeightSatisfied;

                // A false report logs a warning on every call, even when the flag was already
                // false.
                if (minimumWeightSatisfied == false)
                {
					_logger.LogWarning("MinimumWeightSatisfied: {0}", false);
				}
            }
        }
	}


}
