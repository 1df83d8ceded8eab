using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Devices
{
	/// <summary>
	/// This property is needed to determine what type a test weight type the device requires.
	/// </summary>
	public enum TestWeightType
	{
		/// <summary>
		/// Indicates the device requires a volume test weight
		/// </summary>
		Volume = 0,

		/// <summary>
		/// Indicates the device requires an electronic-moisture/specific gravity test weight
		/// </summary>
		EM = 1,

		/// <summary>
		/// Indicates the device does not require a test weight 
		/// </summary>
		None = 2,
	}
}
