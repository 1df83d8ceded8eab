/*
 * Kinds of configuration parameter, ranging from text and numeric entries to buttons and progress.
 */
namespace DorneBex.Gis.Devices.Configurations;

public enum ConfigurationParameterType
{
	StringEntry,
	PickList,
	CheckBox,
	NumericEntry,
	DecimalEntry,
	Button,
	FirmwareUpdate,
	DisplayText,
	Terminal,
	Progress
}
