/*
 * Collects what is needed to load a script file: its path and directory, a class name, and lists
 * of required assemblies, header items and module paths. Items are added one at a time through the
 * Add methods, which reject empty values and skip duplicates. Reads return copies, so callers
 * cannot change the stored lists through them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptConfiguration
    {
        private readonly List<string> _assemblies;
        private readonly List<string> _header;
        private readonly List<string> _modulePaths;

        public ScriptConfiguration(string scriptFilePath)
        {
            // An empty path is also rejected, and it too is reported as ArgumentNullException.
            if (string.IsNullOrEmpty(scriptFilePath)) throw new ArgumentNullException(nameof(scriptFilePath));

            ScriptFilePath = scriptFilePath;
            // ScriptDirectory is derived once from the path; for example, C:\scripts\run.txt gives
            // C:\scripts.
            ScriptDirectory = Path.GetDirectoryName(scriptFilePath);
            _modulePaths = new List<string>();
            _assemblies = new List<string>();
            _header = new List<string>();
        }

        /// <summary>
        /// Each read allocates a new copy, so repeated reads in a loop create repeated lists.
        /// </summary>
        public IList<string> Assemblies => new List<string>(_assemblies);

        public string ClassName { get; set; }

        public IList<string> Header => new List<string>(_header);

        public IList<string> ModulePaths => new List<string>(_modulePaths);

        public string ScriptDirectory { get; }

        public string ScriptFilePath { get; }

        public void AddAssemblyRequirement(string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) throw new ArgumentNullException(nameof(assembly));

            // Duplicates are found with ordinal, case-sensitive comparison, so "A.dll" and "a.dll"
            // are both kept.
            if (!_assemblies.Contains(assembly))
            {
                _assemblies.Add(assembly);
            }
        }

        [Localizable(false)]
        public void AddHeaderItem(string item)
        {
            if (string.IsNullOrEmpty(item)) throw new ArgumentNullException(nameof(item));

            if (!_header.Contains(item))
            {
                _header.Add(item);
            }
        }

        public void AddModulePathRequirement(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

            if (!_modulePaths.Contains(path))
            {
                _modulePaths.Add(path);
            }
        }
    }
}
