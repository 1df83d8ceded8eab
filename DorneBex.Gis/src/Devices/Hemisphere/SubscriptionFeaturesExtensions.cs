/*
 * Turns SubscriptionFeatures and DowngradeFeatures flag values into readable names. The collection
 * methods test every enum member with HasFlag, map each match to a name and drop members without
 * one. The string methods join the remaining names. The single-value lookups map one member to its
 * label and throw for members they do not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public static class SubscriptionFeaturesExtensions
    {
        public static string ToFriendlyString(this SubscriptionFeatures subscriptionFeatures)
        {
            var strings = subscriptionFeatures.ToFriendlyStringCollection();
            // Names are joined into one string with a comma and a space between each pair.
            return string.Join(", ", strings);
        }

        /// <summary>
        /// Only the exact members listed below map; any other value, such as a combination of flags
        /// that isn't itself a member, throws ArgumentOutOfRangeException.
        /// </summary>
        public static string ToFriendlyString(this DowngradeFeatures downgradeFeature)
        {
            switch (downgradeFeature)
            {
                case DowngradeFeatures.None:
                    return "None";

                case DowngradeFeatures.OneHertz:
                    return "1 Hz";

                case DowngradeFeatures.FiveHertz:
                    return "5 Hz";

                case DowngradeFeatures.ZeroHertz:
                    return "0 Hz";

                case DowngradeFeatures.ChinaGeofence:
                    return "China Geo Fence";

                case DowngradeFeatures.BeidouOnly:
                    return "Beidou Only";

                case DowngradeFeatures.LowPerformance:
                    return "Low Performance";

                default:
                    throw new ArgumentOutOfRangeException(nameof(downgradeFeature), downgradeFeature, null);
            }
        }

        public static IEnumerable<string> ToFriendlyStringCollection(this SubscriptionFeatures subscriptionFeatures)
        {
            // Enum.GetValues returns members ordered by their unsigned value, so the names follow
            // that order. The query is lazy and is run again by Count and again by the caller.
            var result = Enum.GetValues(typeof(SubscriptionFeatures))
                .Cast<SubscriptionFeatures>()
                .Where(x => subscriptionFeatures.HasFlag(x))
                .Select(GetFriendlyName)
                .Where(x => x != null);

            // A single name is returned unchanged. Otherwise the first name, from the smallest
            // matching member, is dropped, and an empty result stays empty.
            if (result.Count() != 1)
            {
                return result.Skip(1);
            }

            return result;
        }

        public static IEnumerable<string> ToFriendlyStringCollection(this DowngradeFeatures downgradeFeatures)
        {
            // Filters the same way as the SubscriptionFeatures version. ToFriendlyString throws
            // for any matching member without a case, so a new DowngradeFeatures member needs a
            // case there first.
            var result = Enum.GetValues(typeof(DowngradeFeatures))
                .Cast<DowngradeFeatures>()
                .Where(x => downgradeFeatures.HasFlag(x))
                .Select(ToFriendlyString)
                .Where(x => x != null);

            if (result.Count() != 1)
            {
                return result.Skip(1);
            }

            return result;
        }

        /// <summary>
        /// Null marks members that are not shown: RtkBaseRawOut and the grouping members, which
        /// ToFriendlyStringCollection filters out.
        /// </summary>
        private static string? GetFriendlyName(SubscriptionFeatures subscriptionFeature)
        {
            switch (subscriptionFeature)
            {
                case SubscriptionFeatures.None:
                    return "None";

                case SubscriptionFeatures.TwentyHertz:
                    return "20 Hz";

                case SubscriptionFeatures.EDif:
                    return "eDif";

                case SubscriptionFeatures.RtkRoverBaseRawOut:
                    return "RTK";

                case SubscriptionFeatures.RtkBaseRawOut:
                    return null;

                case SubscriptionFeatures.RawOut:
                    return "RAW";

                case SubscriptionFeatures.MultiFrequency:
                    return "mFreq";

                case SubscriptionFeatures.MultiConstellation:
                    return "mGNSS";

                case SubscriptionFeatures.Heading:
                    return "Heading";

                case SubscriptionFeatures.AtlasLBandTracking:
                    return "Atlas L-Band tracking";

                case SubscriptionFeatures.AtlasH10:
                    return "Atlas H10";

                case SubscriptionFeatures.AtlasH30:
                    return "Atlas H30";

                case SubscriptionFeatures.AtlasBasic:
                    return "Atlas Basic";

                case SubscriptionFeatures.AtlasOffshore:
                    return "Atlas Offshore";

                case SubscriptionFeatures.FiftyHertz:
                    return "50 Hz";

                case SubscriptionFeatures.TenHertz:
                    return "10 Hz";

                case SubscriptionFeatures.ExpirableSubscriptions:
                case SubscriptionFeatures.ActivableSubscriptions:
                case SubscriptionFeatures.AllAtlas:
                    return null;

                default:
                    // Any member without a case throws, and ToFriendlyStringCollection calls this
                    // for every set member, so new SubscriptionFeatures members must be added
                    // here.
                    throw new ArgumentOutOfRangeException(nameof(subscriptionFeature), subscriptionFeature, null);
            }
        }
    }
}
