/*
 * Contract for installing firmware, with events for when the transfer starts, when its progress
 * changes through ProgressEventArgs, and when it completes.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Core;
// ReSharper disable UnusedMemberInSuper.Global

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;

public interface IFirmwareInstaller
{
	event EventHandler FirmwareTransferComplete;

	event EventHandler<ProgressEventArgs> FirmwareTransferProgressChanged;

	event EventHandler FirmwareTransferStarted;

	Task InstallAsync();
}
