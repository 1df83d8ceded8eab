/*
 * Lists the kinds of configuration parameter a subclass hands to its base constructor.
 */
namespace DorneBex.Core.Configurations
{
	public enum ConfigurationParameterType
	{
		StringEntry,
		PickList,
		CheckBox,
		NumericEntry,
		DecimalEntry,
		Button
	}
}
