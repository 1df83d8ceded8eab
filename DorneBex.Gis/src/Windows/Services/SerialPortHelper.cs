/*
 * Builds the list of COM ports from a WMI query of plug-and-play devices, run on a pool thread so
 * the caller can await it. Each device gets a port name from the part of its caption in
 * parentheses or, failing that, from its DeviceID, and is flagged as Bluetooth by its PNP id or
 * its names; a failure on one device is logged and only that device is skipped. When any Bluetooth
 * port is found, a second WMI query matches devices of another class to ports by id and rewrites
 * their display names.
 */
using System.Diagnostics;
using System.Management;

using DorneBex.Gis.Devices;

using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Windows.Services;

public static class SerialPortHelper
{
	public static async Task<IList<SerialPortInfo>> GetSerialPortInfos(ILogger logger, CancellationToken cancellationToken = default)
	{
		Stopwatch timer = Stopwatch.StartNew();

		List<SerialPortInfo> portInfo = new();
		bool hasBluetoothPorts = false;

		await Task.Run(() =>
		{
			using (ManagementObjectSearcher searcher = new("SELECT Caption,DeviceID,PNPDeviceID,Name,Description FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
			using (ManagementObjectCollection objs = searcher.Get())
			{
				logger.LogDebug("{0} COM objects were queried in {1} ms", objs.Count, timer.ElapsedMilliseconds);

				foreach (ManagementBaseObject obj in objs)
				{
					// Cancellation is checked outside the per-device try, so it propagates out of
					// the awaited call rather than being logged as a device error.
					cancellationToken.ThrowIfCancellationRequested();

					try
					{
						using ManagementObject managedObject = (ManagementObject)obj;

						string? name = managedObject.GetPropertyValue("Caption")?.ToString();
						if (name == null)
						{
							continue;
						}

						// For a caption such as 'USB Serial Device (COM3)' index is 19 and length
						// is 4, giving 'COM3'; with no '(' IndexOf gives -1, so index is 0 and
						// DeviceID is used.
						int index = name.IndexOf('(') + 1;

						string? portName;
						if (index > 0)
						{
							int length = name.IndexOf(')') - index;
							portName = name.Substring(index, length);
						}
						else
						{
							portName = managedObject.GetPropertyValue("DeviceID")?.ToString();
						}

						if (portName == null || !portName.Contains("COM"))
						{
							continue;
						}

						string? pnpDeviceId = managedObject.GetPropertyValue("PNPDeviceID")?.ToString();

						bool isBluetoothSerialPort = false;
						// A PNP id containing 'BTHENUM' marks the port as Bluetooth; otherwise it
						// is marked when Name, Description or Caption contains 'bluetooth' in any
						// letter case.
						if (pnpDeviceId != null && pnpDeviceId.Contains("BTHENUM"))
						{
							isBluetoothSerialPort = true;
						}
						else
						{
							// loop over all properties and see if it's bluetooth related
							foreach (PropertyData prop in managedObject.Properties)
							{
								if (prop.Name == "Name" || prop.Name == "Description" || prop.Name == "Caption")
								{
									string value = managedObject.GetPropertyValue(prop.Name).ToString()!;
									if (value.ToLower().Contains("bluetooth"))
									{
										isBluetoothSerialPort = true;
										break;
									}
								}
							}
						}

						// Validate the port name
						if (string.IsNullOrEmpty(portName) || !portName.ToUpperInvariant().Contains("COM"))
						{
							logger.LogWarning("Port '{0}' was not a valid name", portName);
							continue;
						}

						string? macAddr = null;
						if (isBluetoothSerialPort)
						{
							hasBluetoothPorts = true;

							// When an address is found it replaces the PNP id as DeviceId, and
							// IsMatch later compares against that value.
							macAddr = GetEndpointId(pnpDeviceId!);
							if (!string.IsNullOrEmpty(macAddr))
							{
								pnpDeviceId = macAddr;
							}
						}

						logger.LogDebug("Found COM port {0}. Name: {1} ID: {2}", portName, name, pnpDeviceId);

						portInfo.Add(new SerialPortInfo()
						{
							IsBluetoothSerial = isBluetoothSerialPort,
							PortName = portName.Trim(),
							DisplayName = name,
							DeviceId = pnpDeviceId,
							MacAddress = macAddr
						});
					}
					catch (Exception ex)
					{
						logger.LogWarning(ex, "An error occurred while discovering serial devices.");
					}
				}
			}

			// The second query runs only when a Bluetooth port was seen, still on the pool thread
			// and before the list is returned.
			if (hasBluetoothPorts)
			{
				PopulateBluetoothFriendlyNames(portInfo, logger);
			}
		}, cancellationToken);

		return portInfo;
	}

	/// <summary>
	/// Takes the 12 characters just before the last underscore, so an id ending in '&amp;0&amp;'
	/// plus 12 characters plus '_C00000000' yields those 12; returns null when the underscore is
	/// missing or at index 12 or lower, or when the token contains '00000'.
	/// </summary>
	private static string? GetEndpointId(string pnpId)
	{
		// Strip out the junk and just make sure we have the 12 digit hex mac address
		int lastIndex = pnpId.LastIndexOf("_", StringComparison.Ordinal) - 12;
		if (lastIndex > 0)
		{
			string token = pnpId.Substring(lastIndex, 12);
			if (!token.Contains("00000") && token.Length > 10 && token.Length < 19)
			{
				return token;
			}
		}

		return null;
	}

	private static bool IsMatch(SerialPortInfo serialPortInfo, string pnpId)
	{
		if (pnpId == null)
		{
			return false;
		}

		if (serialPortInfo.DeviceId == null)
		{
			return false;
		}

		// Check if the pnp id ends with a 12 digit mac address that matches the serial port id.
		int lastIndex = pnpId.LastIndexOf("_", StringComparison.OrdinalIgnoreCase);

		if (lastIndex > 0)
		{
			// The endpoint id is everything after the last underscore; it matches only when the
			// port's DeviceId contains it, it has no '00000' and its length is 11 to 18.
			string endpointId = pnpId.Substring(lastIndex + 1, pnpId.Length - lastIndex - 1);

			if (serialPortInfo.DeviceId.ContainsIgnoreCase(endpointId) && !endpointId.ContainsIgnoreCase("00000") && endpointId.Length > 10 && endpointId.Length < 19)
			{
				return true;
			}
		}

		// Otherwise the mac address has to be a substring of the pnp id
		if (pnpId.ContainsIgnoreCase(serialPortInfo.DeviceId))
		{
			return true;
		}

		// or the other way around
		if (serialPortInfo.DeviceId.ContainsIgnoreCase(pnpId))
		{
			return true;
		}

		return false;
	}

	private static void PopulateBluetoothFriendlyNames(IReadOnlyCollection<SerialPortInfo> comPortNames, ILogger logger)
	{
		using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\""))
		using (ManagementObjectCollection objs = searcher.Get())
		{
			foreach (ManagementBaseObject obj in objs)
			{
				try
				{
					string pnpId;
					using (ManagementObject managedObject = (ManagementObject)obj)
					{
						pnpId = managedObject.GetPropertyValue("PNPDeviceID").ToString()!;

						string? name = managedObject.GetPropertyValue("Caption").ToString();

						logger.LogDebug("Bluetooth device: {0} ID: {1}", name, pnpId);

						// Look for matching com port.
						SerialPortInfo? serialPortInfo = comPortNames.Where(p => p.DeviceId != null).FirstOrDefault(p => IsMatch(p, pnpId));

						// Only the first matching port is considered, so a device that matches
						// several ports renames just one of them.
						if (serialPortInfo != null)
						{
							// Only allow one bluetooth device name to be consider a geode. all others shall not be called a geode or it may confuse the service query.
							if (serialPortInfo.DisplayName != null && serialPortInfo.DisplayName.ToLowerInvariant().Contains("geode"))
							{
								// A port whose display name already contains 'geode' keeps it,
								// including one renamed by an earlier device in this loop.
								logger.LogDebug("Device name {0} already was considered a geode so it will not use name {1}", serialPortInfo.PortName, name);
								continue;
							}

							serialPortInfo.DisplayName = name + " (" + serialPortInfo.PortName + ")";
						}
					}
				}
				catch (Exception ex)
				{
					// Only the exception message is logged, and the next device is still
					// processed.
					logger.LogWarning(ex.Message);
				}
			}
		}
	}
}
