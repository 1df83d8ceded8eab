/*
 * Extension methods on IMapSettingStore that keep the executed navigations as one serialized list
 * under a single setting key. Adding reads the list, moves the given entry to the end and writes
 * the whole list back. Reading maps an empty stored string to null and logs any failure, returning
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Navigation;

[Localizable(false)]
public static class ReservedNavigation
{
	#region Constants

	public static readonly string ExecutedNavigationsSetting = "ExecutedNavigations2";
	public static readonly string Harvest = "Harvest";
	public static readonly string NoteTaking = "NoteTaking";
	public static readonly string SettingPrefix = "Nav_";
	#endregion
	#region Method

	public static async Task AddOrUpdateExecutedNavigations(this IMapSettingStore settingStorage, ExecutedNavigationData executedNavigationData, ILogger logger)
	{
		var previousExecutedNavigations = await settingStorage.GetExecutedNavigations(logger);
		var executedNavigations = previousExecutedNavigations?.ToList() ?? [];
		// Remove uses ExecutedNavigationData equality, so a matching entry is dropped before the
		// new one is appended last rather than kept twice.
		executedNavigations.Remove(executedNavigationData);
		executedNavigations.Add(executedNavigationData);
		await settingStorage.SaveSetting(ExecutedNavigationsSetting, ExecutedNavigationData.SerializeList(executedNavigations));
	}

	public static async Task<IReadOnlyList<ExecutedNavigationData>> GetExecutedNavigations(this IMapSettingStore database, ILogger logger)
	{
		try
		{
			return await database.GetSetting(ExecutedNavigationsSetting, s => string.IsNullOrEmpty(s) ? null : ExecutedNavigationData.DeserializeList(s));
		}
		catch (Exception displayException)
		{
			logger.LogError(displayException, "An error occurred while retrieving executed navigations.");
			// A failed read yields an empty list, so a following add writes a fresh list over the
			// stored value.
			return [];
		}
	}

	#endregion
}
