/*
 * Describes a persistable device setting for display: an editable value with its unit and unit
 * texts, a description, a reason text for invalid values, and an undo command.
 */
using System.ComponentModel;
using System.Windows.Input;

using DorneBex.Core.Units;
using DorneBex.Mvvm.ViewModel;

using ELBELIA.Alta.Setup;

namespace ELBELIA.Alta.ViewModels.Setup;

public interface IDeviceSettingViewModel : IPersistableSetupItem
{
	object? DisplayValue { get; set; }

	Unit DisplayUnit { get; }

	string Description { get; }

	string Units { get; }

	string ShortUnits { get; }

	string InvalidSettingReason { get; }

	ICommand UndoCommand { get; }
}
