/*
 * A persistable setting panel item that can be attached to a parent setup list.
 */
using DorneBex.Mvvm.ViewModel;

using ELBELIA.Alta.Setup;

namespace ELBELIA.Alta.ViewModels.Setup;

public interface ICustomPersistableSetupItem : ISettingPanelItem, IPersistableSetupItem
{
	void SetParent(IPersistableSetupList parent);
}
