using System;
using System.Collections.Generic;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;
using Microsoft.Scripting.Hosting;

namespace ELBELIA.Plugins.Scripting
{
    /// <summary>Exposes the logic of a <see cref="IObservationWedge"/> through an embedded script.</summary>
    public class ScriptedObservationWedge : ScriptedPlugin, IObservationWedge
    {
        /// <summary>
        /// Filled only through AddTrait, which scripts reach as add_trait; the Traits getter hands
        /// out copies so callers cannot change this list.
        /// </summary>
        private readonly List<Trait> _traits = new List<Trait>();

        private const string FetchDataMethodName = "fetch_data";
        private const string ObserverCountMemberName = "observer_count";
        private const string WedgeDataMethodName = "wedge_data";

        public ScriptedObservationWedge(
            PluginConfiguration pluginConfiguration,
            ScriptEngine scriptEngine,
            ScriptConfiguration scriptConfiguration,
            ILoggerFactory loggerFactory)
                : base(pluginConfiguration, scriptEngine, scriptConfiguration, loggerFactory)
        {
        }

        /// <inheritdoc/>
        public int? ObserverCount
        {
            get
            {
                // Null means the script defines no observer_count, or it cannot be read as an int.
                if (EngineWrapper.TryGetMember(ScriptInstance, ObserverCountMemberName, out int value))
                {
                    return value;
                }
                return null;
            }
        }

        /// <inheritdoc/>
        public IList<Trait> Traits
        {
            get
            {
                // A fresh copy on every read, so changes by the caller never reach the script's
                // declared traits.
                return new List<Trait>(_traits);
            }
        }

        /// <inheritdoc/>
        public void FetchData()
        {
            TryExecuteMethod(FetchDataMethodName);
        }

        /// <inheritdoc/>
        public WedgeResponse WedgeData(
            DataPosition position,
            Trait trait,
            object existingData)
        {
            // The position and trait are wrapped before they are passed to the script's
            // wedge_data; existingData is passed as is.
            if (TryExecuteMethod(
                    WedgeDataMethodName,
                    out WedgeResponse response,
                    new ScriptDataPosition(position),
                    new ScriptTrait(trait),
                    existingData))
            {
                // A script that returns None, or a wedge_data that is missing or fails, both turn
                // into WedgeResponse.None, so callers never get null.
                return response ?? WedgeResponse.None;
            }
            return WedgeResponse.None;
        }

        ///<summary>Create a new <see cref="Trait"/> that can be merged to the map when an observation completes targeting this <see cref="IObservationWedge"/> as a wedge.</summary>
        public void AddTrait(string name, DataType data_type, string display_name = "", string description = "", object default_value = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("The trait name cannot be empty or null.");
            }
            // A blank or whitespace display name falls back to the trait name.
            string displayName = string.IsNullOrWhiteSpace(display_name) ? name : display_name;
            var trait = new Trait(name, displayName, data_type) { DefaultValue = default_value, Description = description };

            // Duplicate names are not checked, so calling add_trait twice with the same name adds
            // two traits.
            _traits.Add(trait);
        }

        ///<summary>Returns a new <see cref="WedgeResponse"/> that will automatically update a trait value to match to the provided data.</summary>
        ///<param name="data">The new value to set the trait to, whose type should match the data type for the associated trait.</param>
        public WedgeResponse RespondWithData(object data)
        {
            return new WedgeResponse(WedgeAction.Auto, data);
        }

        protected override void ConfigureEngine()
        {
            base.ConfigureEngine();

            // These header lines give scripts the names add_trait, manual_action, none_action and
            // data_action. Renaming a member here breaks every script that uses the old name.
            ScriptHeader.Add("from ELBELIA.Plugins import WedgeAction, WedgeResponse");
            ScriptHeader.Add("from ELBELIA.Alta.Map import DataType");
            ScriptHeader.Add("add_trait = script_host.AddTrait");
            ScriptHeader.Add("manual_action = WedgeResponse.Manual");
            ScriptHeader.Add("none_action = WedgeResponse.None");
            ScriptHeader.Add("data_action = script_host.RespondWithData");
        }
    }
}
