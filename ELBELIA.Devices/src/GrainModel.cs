using System.ComponentModel.DataAnnotations;
using DorneBex.Core;

namespace ELBELIA.Devices;

/// <summary>
/// Specifies the grain type as supported by ELBELIA.  This is distinct from the <see cref="GrainClass"/>.
/// </summary>
public enum GrainModel
{
	/// <summary>
	/// A value that names no grain model.
	/// </summary>
	Unknown = -1,

	/// <summary>
	/// Indicates no grain model selected
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.None))]
	None = 0,

	/// <summary>
	/// Indicates wheat is the current grain type
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Wheat))]
	Wheat = 1,

	/// <summary>
	/// Indicates corn is the current grain type
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Corn))]
	Corn = 2,
		
	/// <summary>
	/// Indicates barley is the current grain type
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Barley))]
	Barley = 3,
		
	/// <summary>
	/// Indicates oats is the current grain type
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Oats))]
	Oats = 4,
		
	/// <summary>
	/// Indicates canola is the current grain type
	/// </summary>
	[InvariantName("Canola/Rapeseed")]
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Canola_Rapeseed))]
	Canola = 5,
		
	/// <summary>
	/// Indicates soybean is the current grain type
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Soybean))]
	Soybean = 6,

	/// <summary>
	/// Indicates rice is the current grain type
	/// </summary>
	[Display(ResourceType = typeof(Properties.Resource), Description = nameof(Properties.Resource.GrainModelPickList_GetDisplayValue_Rice))]
	Rice = 7
}
