using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Helpers;

/// <summary>
/// Serverless can have Trait data arrive out of order and could result in overwriting the
/// most recent trait data. This class is meant to protect against that by only setting the 
/// trait data that has the most recent updated time.
/// </summary>
public static class TraitDataStringMerger
{
    /// <summary>
    /// Merges <paramref name="rightRawTraitData"/> into <paramref name="leftRawTraitData"/>.
    /// For keys present in both, the value with the more recent time is kept; keys only
    /// present in rightRawTraitData are added.
    /// </summary>
    /// <remarks>
    /// <para>The <paramref name="leftRawTraitData"/> parameter is local user edits that should be preserved.</para>
    /// <para>The <paramref name="rightRawTraitData"/> parameter is <b>server data that is overlaid</b> onto the left where it is newer.</para>
    /// </remarks>
    public static string MergeTraitData(string? leftRawTraitData, string? rightRawTraitData)
    {
        // Both inputs must be JSON object text. Null or any other JSON shape throws.
        JObject leftTraitData = JObject.Parse(leftRawTraitData!);
        JObject rightTraitData = JObject.Parse(rightRawTraitData!);

        foreach (var (leftTraitId, leftTraitValue) in leftTraitData)
        {
            if (rightTraitData.ContainsKey(leftTraitId))
            {
                JToken? useRight = null;
                var rightValue = rightTraitData[leftTraitId];
                if (rightValue != null)
                {
                    if (leftTraitValue != null)
                    {
                        // A missing "time" reads as 0. When the times are equal, the left (local)
                        // value is kept. With left 100 and right 101, the right value wins.
                        var leftTime = leftTraitValue.Value<double>("time");
                        var rightTime = rightValue.Value<double>("time");
                        if (rightTime > leftTime)
                            useRight = rightValue;
                    }
                    else
                    {
                        useRight = rightValue;
                    }
                }
                if (useRight != null)
                    leftTraitData[leftTraitId] = useRight;
            }
        }

        // Keys found only on the left are left untouched. Keys found only on the right are copied
        // in.
        foreach (var (rightTraitId, rightValue) in rightTraitData)
        {
            if (!leftTraitData.ContainsKey(rightTraitId))
                leftTraitData[rightTraitId] = rightValue;
        }

        // Written without indentation.
        return leftTraitData.ToString(Newtonsoft.Json.Formatting.None);
    }
}
