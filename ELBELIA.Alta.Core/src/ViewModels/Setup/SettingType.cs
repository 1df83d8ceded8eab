/*
 * Enumerates the kinds of value a setup setting can hold.
 */
namespace ELBELIA.Alta.ViewModels.Setup;

public enum SettingType
{
	PickList,
	Boolean,
	Date,
	Decimal,
	Generic,
	Numeric,
	Text
}
