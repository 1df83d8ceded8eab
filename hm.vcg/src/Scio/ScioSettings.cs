/*
 * Keeps two values, whether an export is pending and when the last one happened, in a JSON file in
 * a Settings folder under the given root. Load copies both from that file when it exists and
 * otherwise leaves them as they are; Save writes the whole object over any existing file. Both get
 * the path from GetOrCreateConfigPath, which creates the folder first so that the write can
 * succeed.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ELBELIA.Devices.VCG.Scio
{
   public class ScioSettings
   {
      internal const string ScioSettingsFileName = "scioSettings.json";
      internal const string SettingsDirName= @"Settings";
      private readonly string _configRoot;

      public ScioSettings(string configRoot)
      {
         _configRoot = configRoot;
      }

      public bool ExportPending { get; set; }

      public DateTime LastExport { get; set; }

      public void Load( ScioModule scioModule)
      {
         var scioSettingsFile = GetOrCreateConfigPath(SettingsDirName, ScioSettingsFileName);
         
         if (File.Exists(scioSettingsFile))
         {
            var json = File.ReadAllText(scioSettingsFile);
            var settings = JsonConvert.DeserializeObject<ScioSettings>(json);
            ExportPending = settings.ExportPending;
            LastExport = settings.LastExport;
         }
      }

      public void Save( ScioModule scioModule)
      {
         var scioSettingsFile = GetOrCreateConfigPath(SettingsDirName, ScioSettingsFileName);
         
         if (File.Exists(scioSettingsFile))
         {
            File.Delete(scioSettingsFile);
         }
      
         // Only the public properties are written; the private root and the constants stay out of
         // the file.
         var json = JsonConvert.SerializeObject(this);
         File.WriteAllText(scioSettingsFile, json);
      }

      internal string GetOrCreateConfigPath(string configDirectoryName, string filename)
      {
         var configDirectory = Path.Combine(_configRoot, configDirectoryName);
      
         var path = Path.Combine(configDirectory, filename);
      
         if (!Directory.Exists(configDirectory))
         {
            Directory.CreateDirectory(configDirectory);
         }
      
         return path;
      }
   }
}
