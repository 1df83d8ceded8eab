/*
 * Holds the service application's settings and persists them as indented Newtonsoft JSON to a file
 * named relative to the working directory. Load returns the deserialized file, or the shared
 * Default instance when the file is missing or cannot be read or parsed. Refresh copies only the
 * device folder and the active gage folder from Load into this instance. Save overwrites the file
 * with this instance. The class is registered as a singleton and also forwarded as IAppSettings.
 */
using System.IO;
using DorneBex.Core;
using DorneBex.Core.IO;
using Newtonsoft.Json;

namespace ELBELIA.ServiceApp;

[Injectable(InjectAs.Singleton)]
[Injectable<IAppSettings>(InjectAs.ForwardSingleton)]
public class AppSettings : IAppSettings
{
	public const string AppConfigPath = "ELBELIA.Service.config";

	/// <summary>
	/// Created on first access and then shared: Load returns this same object whenever the file is
	/// absent, so changes made to it carry over to later Load calls.
	/// </summary>
	private static AppSettings? _default;

	private string? _configFolder;
	private string? _devicesFolder;

	public static AppSettings Default =>
		_default ??= new AppSettings
		{
			ConfigFolder = DefaultConfigFolderPath,
			DevicesFolder = DefaultDevicesFolderPath,
			ActiveGrainGageFolder = string.Empty,
			SkipInitialization = false,
			SkipModuleValidation = false,
			SkipSettingsRefresh = false,
			ErrorLogFolderPath = (string)ServiceAppPaths.Current.GetSpecialPath(ServiceAppPaths.SpecialPaths.Logs),
			ImperialUnits = true
		};

	public static string DefaultConfigFolderPath => "Config";

	public static string DefaultDevicesFolderPath => "H-SeriesGG";

	public string ConfigFolder
	{
		// A null value, whether set directly or left missing in the JSON, falls back to "Config"
		// on read.
		get => _configFolder ??= DefaultConfigFolderPath;
		set => _configFolder = value;
	}

	public string DevicesFolder
	{
		get => _devicesFolder ??= DefaultDevicesFolderPath;
		set => _devicesFolder = value;
	}
	
	public string ActiveGrainGageFolder { get; set; } = default!;
	
	public string ErrorLogFolderPath { get; set; } = default!;

	public bool SkipModuleValidation { get; set; }
	
	public bool SkipInitialization { get; set; }
	
	public bool SkipSettingsRefresh { get; set; }

	public bool ImperialUnits { get; set; }

	public void Save()
	{
		var settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
		var json = JsonConvert.SerializeObject(this, settings);
		
		if (File.Exists(AppConfigPath)) 
			File.Delete(AppConfigPath);
		
		File.WriteAllText(AppConfigPath, json);
	}

	public void Refresh()
	{
		var settings = Load();
		
		// Only these two values are reloaded; the Skip flags, units and log path keep their
		// in-memory values.
		this.DevicesFolder = settings.DevicesFolder;
		this.ActiveGrainGageFolder = settings.ActiveGrainGageFolder;
	}

	public static AppSettings Load()
	{
		if(File.Exists(AppConfigPath))
		{
			// Any read or parse failure is swallowed and ends in Default below.
			try
			{
				var json = File.ReadAllText(AppConfigPath);
				return JsonConvert.DeserializeObject<AppSettings>(json)!;
			}
			catch
			{
			}
		}

		return Default;
	}
}
