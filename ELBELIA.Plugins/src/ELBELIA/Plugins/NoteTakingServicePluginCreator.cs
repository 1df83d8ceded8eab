/*
 * Creator for the built-in note-taking service plugin. Before each creation it makes sure a JSON
 * manifest named after the plugin token exists in the built-in manifests folder. It writes the
 * file only when it is missing, so an existing file is never refreshed. It hands out a single
 * NoteTakingServicePlugin instance, made on the first request and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using DorneBex.Core.IO;

namespace ELBELIA.Plugins
{
    public class NoteTakingServicePluginCreator : IPluginCreator
    {
        /// <summary>
        /// A new manifest object is built on every read, and its version values are taken from the
        /// executing assembly each time.
        /// </summary>
        public static PluginManifest BuiltinManifest
        {
            get
            {
                return new PluginManifest
                {
                    DisplayName = "Note Taking",
                    PluginName = "NoteTaking",
                    PluginToken = "MPNT",
                    PluginType = PluginType.Service,
                    PluginFileType = PluginFileType.Builtin,
                    FullyQualifiedCreatorName = typeof(NoteTakingServicePluginCreator).FullName!,
                    MirusPlatform = MirusPlatform.MirusNoteTaking,
                    RelativeInstallPath = "NoteTaking",
                    PluginId = new Guid("B82619C5-9649-4710-9925-2C58690C7455"),
                    MinimumMirusVersion = new Version(3, 0),
                    PluginVersion = Assembly.GetExecutingAssembly().GetMajorMinorPatchVersion(),
                    PluginInformationalVersion = Assembly.GetExecutingAssembly().GetInformationalVersion(),
                    PluginImageRelativePath = @"NotebookEdit",
                };
            }
        }
        private IServicePlugin? _servicePlugin;

        public Task<IEnableable?> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            EnsureManifestExists();
            // DestroyPlugin does not clear this field, so a later call returns the same instance.
            if (_servicePlugin is null)
            {
                _servicePlugin = new NoteTakingServicePlugin();
            }

            return Task.FromResult<IEnableable?>(_servicePlugin);
        }

        public async Task DestroyPlugin()
        {
            await _servicePlugin.TryDisposeAsync();
        }

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
        }

        /// <summary>
        /// Each read builds a fresh dictionary with the single entry subgroup mapped to
        /// ReservedPluginSubGroups.Data. The property is virtual, so a subclass can supply other
        /// entries.
        /// </summary>
        public virtual ImmutableDictionary<string, object> ConfigurationData => ImmutableDictionary.CreateRange(new[]
        {
            new KeyValuePair<string, object>("subgroup", ReservedPluginSubGroups.Data)
        });

        public static void EnsureManifestExists()
        {
            FilePath manifestPath = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.BuiltinManifests)
                .CombineWithFilePath($"{BuiltinManifest.PluginToken}.json");
            // With the token MPNT, the file checked is MPNT.json.
            if (!manifestPath.Exists)
            {
                BuiltinManifest.Save((string)manifestPath);
            }
        }
    }
}
