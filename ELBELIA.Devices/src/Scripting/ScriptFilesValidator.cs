using DorneBex.Core.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Resource = ELBELIA.Devices.Properties.Resource;

namespace ELBELIA.Devices.Scripting
{
    #region ScriptFileInfo class

  /// <summary>
  ///   Class contains default script information.
  /// </summary>
  /// <remarks>
  ///   This class is used to store information on the script default files contained in the file fileInfos file.
  /// </remarks>
  public class ScriptFileInfo
  {
    public ScriptFileInfo()
    {
    }

    public ScriptFileInfo(string fullPath)
      : this(fullPath, FileIntegrity.GetFileHash(fullPath))
    {
    }

    public ScriptFileInfo(string fullPath, byte[] hash)
    {
      FullPath = fullPath;
      FileName = System.IO.Path.GetFileName(fullPath);
      GrainGageType = GetGgTypeFromPath(fullPath);
      Hash = hash;
    }

    public string FileName { get; set; }
    public string FullPath { get; set; }
    public string GrainGageType { get; set; }

    /// <summary>
    /// Only the first 8 bytes feed HashInt, which is what matching uses; a hash shorter than 8
    /// bytes makes HashInt throw.
    /// </summary>
    public byte[] Hash { get; set; }

    /// <summary>
    ///   Hash byte[] convert to a bit converter UInt64
    /// </summary>
    /// <value> BitConverter.ToUInt64 </value>
    public ulong HashInt => BitConverter.ToUInt64(Hash, 0);

    public string Version { get; set; }

    /// <summary>
    /// Returns the Grain Gauge Type
    /// </summary>
    /// <param name="fullPath">The path.</param>
    public string GetGgTypeFromPath(string fullPath)
    {
      // Takes the third segment from the end, splitting on backslash only. Example:
      // C:\Scripts\TypeA\v1\run.py gives 5 parts, index 2, "TypeA". Paths with fewer than 3 parts
      // throw.
      var scriptDir = fullPath.Split(new[] {'\\'});
      return scriptDir[(scriptDir.Length) - 3];
    }
  }

    #endregion

    public class ScriptFilesValidator
    {
        private readonly List<ScriptFileInfo> _scriptFileInfos;

        /// <summary>
        /// A null list marks non-standard scripts; every script then counts as both default and
        /// latest.
        /// </summary>
        public ScriptFilesValidator(List<ScriptFileInfo> defaultFileInfos)
        {
            _scriptFileInfos = defaultFileInfos;
        }

        /// <summary>
        /// Returns a Item1 indicating the script file is default
        /// and Item2 indicating the script is the latest.
        /// </summary>
        public Tuple<bool, bool> ScriptIsDefault(string scriptPath)
        {
            if (string.IsNullOrEmpty(scriptPath))
            {
                throw new ArgumentNullException(nameof(scriptPath));
            }

            if (System.IO.File.Exists(scriptPath) == false)
            {
                throw new MissingScriptException(string.Format(Resource.ScriptFilesValidator_ScriptIsDefault_Script_file_does_not_exist____0__, scriptPath));
            }

            return ScriptIsDefault(new ScriptFileInfo(scriptPath));
        }

        public Tuple<bool, bool> ScriptIsDefault(ScriptFileInfo scriptInfo)
        {
            if (scriptInfo == null)
            {
                throw new ArgumentNullException(nameof(scriptInfo));
            }
            if (_scriptFileInfos == null) // this is the case with non-standard scripts
            {
                return new Tuple<bool, bool>(true, true);
            }

            var info = _scriptFileInfos;

            // find the out-of-machine default script by hash value
            var defaultScript = _scriptFileInfos.FirstOrDefault(s => s.HashInt == scriptInfo.HashInt);

            // A hash unknown to the list means neither default nor latest.
            if (defaultScript == null)
            {
                return new Tuple<bool, bool>(false, false);
            }

            // Latest is judged among all entries with the same file name and gauge type, not only
            // among hash matches.
            var scripts = info.Where(s => s.FileName == scriptInfo.FileName && s.GrainGageType == scriptInfo.GrainGageType);
            var latestDefaultScript = scripts.OrderBy(v => v.Version).LastOrDefault();

            // Item2 is true only when the hash-matched entry carries the highest version of that
            // group.
            return latestDefaultScript != null
              ? new Tuple<bool, bool>(true, defaultScript.Version.Equals(latestDefaultScript.Version))
              : new Tuple<bool, bool>(true, false);
        }
    }
}
