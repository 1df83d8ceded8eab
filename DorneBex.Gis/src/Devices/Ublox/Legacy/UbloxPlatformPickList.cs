/*
 * A pick list over UbloxPlatform that the EnumPickListConfigurationParameter base fills in through
 * four overrides: a localized label, a localized description, an eligibility rule and a sort order
 * for each platform. Only Portable, Pedestrian and Automotive are eligible, and the other five
 * named platforms return false. Each lookup throws ArgumentOutOfRangeException for a value outside
 * its eight named cases, so a new platform member needs a case in all three switches.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using System;
using System.Collections.Generic;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
	/// <summary>
	/// Picklist of u-blox platform options
	/// </summary>
	internal class UbloxPlatformPickList : EnumPickListConfigurationParameter<UbloxPlatform>
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parent">The parent the picklist belongs to.</param>
		public UbloxPlatformPickList(ReceiverConfiguration parent) : base(parent)
		{
		}

		/// <inheritdoc />
		protected override string GetDescription(UbloxPlatform value)
		{
			switch (value)
			{
				case UbloxPlatform.Portable:
					return Resources.PortableDescription;
				case UbloxPlatform.Stationary:
					return Resources.StationaryDescription;
				case UbloxPlatform.Pedestrian:
					return Resources.PedestrianDescription;
				case UbloxPlatform.Automotive:
					return Resources.AutomotiveDescription;
				case UbloxPlatform.Sea:
					return Resources.SeaDescription;
				case UbloxPlatform.Airborne1G:
					return Resources.Airborne1GDescription;
				case UbloxPlatform.Airborne2G:
					return Resources.Airborne2GDescription;
				case UbloxPlatform.Airborne4G:
					return Resources.Airborne4GDescription;
				// This throws for any value other than the eight named platforms.
				default:
					throw new ArgumentOutOfRangeException(nameof(value), value, null);
			}
		}

		/// <inheritdoc />
		protected override string GetDisplayValue(UbloxPlatform type)
		{
			switch (type)
			{
				case UbloxPlatform.Portable:
					return Resources.Portable;
				case UbloxPlatform.Stationary:
					return Resources.Stationary;
				case UbloxPlatform.Pedestrian:
					return Resources.Pedestrian;
				case UbloxPlatform.Automotive:
					return Resources.Automotive;
				case UbloxPlatform.Sea:
					return Resources.Sea;
				case UbloxPlatform.Airborne1G:
					return Resources.Air1G;
				case UbloxPlatform.Airborne2G:
					return Resources.Air2G;
				case UbloxPlatform.Airborne4G:
					return Resources.Air4G;
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		/// <inheritdoc />
		protected override bool IsEligible(PickListItem value, UbloxPlatform enumValue)
		{
			// The default label sits between the false and true groups. Section order does not
			// affect matching in a C# switch, so an undefined value still throws rather than
			// falling into either group.
			switch (enumValue)
			{
				// Our receivers currently don't support this mode
				case UbloxPlatform.Stationary:
				case UbloxPlatform.Sea:
				case UbloxPlatform.Airborne1G:
				case UbloxPlatform.Airborne2G:
				case UbloxPlatform.Airborne4G:
					return false;
				default:
					throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null);
				// Only these three platforms are offered as selectable.
				case UbloxPlatform.Portable:
				case UbloxPlatform.Pedestrian:
				case UbloxPlatform.Automotive:
					return true;
			}
		}

		/// <inheritdoc />
		protected override void SortItems(List<KeyValuePair<string, UbloxPlatform>> displayValues)
		{
			// "Pedestrian" should appear first, so handle it separately.
			displayValues.Sort((pair, otherPair) =>
			{
				// Equal values return 0 before the Pedestrian checks. Without this, two Pedestrian
				// entries would each compare as smaller than the other, and List.Sort needs a
				// consistent comparer.
				if (pair.Value == otherPair.Value)
				{
					return 0;
				}
				// Pedestrian sorts before every other value, whichever side of the comparison it
				// is on.
				if (pair.Value == UbloxPlatform.Pedestrian)
				{
					return -1;
				}
				if (otherPair.Value == UbloxPlatform.Pedestrian)
				{
					return 1;
				}
				// Other values keep their enum order. For example, given Portable, Pedestrian and
				// Automotive, Pedestrian comes first, followed by Portable and Automotive in the
				// order of their enum values.
				return pair.Value.CompareTo(otherPair.Value);
			});
		}
	}
}
