using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// A representation of a template that has a name, description, and trait list.
    /// </summary>
    [Serializable]
    public class Template
    {
        /// <summary>
        /// The description may be null or up to 200 characters; the name must be 1 to 50.
        /// </summary>
        private const int MaximumDescriptionLength = 200;
        private const int MaximumStringLength = 50;
        private string _description;
        private string _name;

        private readonly List<Trait> _customTraits = new List<Trait>();
        private readonly Dictionary<Trait, IList<Trait>> _dataSourcesAndDependencies = new Dictionary<Trait, IList<Trait>>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name of the template.</param>
        public Template([System.ComponentModel.Localizable(false)] string name)
        {
            this.Name = name;
            // The public properties refer to the same backing collections, so changes through
            // CustomTraits are seen by Equals, which reads the fields.
            this.CustomTraits = _customTraits;
            this.DataSourcesAndDependencies = _dataSourcesAndDependencies;
        }

        /// <summary>
        /// The data source traits of the template and the traits that depend on each of them.
        /// </summary>
        /// <remarks>Not logged.</remarks>
        [Destructurama.Attributed.NotLogged]
        public Dictionary<Trait, IList<Trait>> DataSourcesAndDependencies { get; private set; }

        /// <summary>
        /// An description of the template.
        /// </summary>
        /// <remarks>Not logged.</remarks>
        [Destructurama.Attributed.NotLogged]
        public string Description
        {
            get => _description;
            set
            {
                // Null is allowed and clears the description; only lengths over 200 throw.
                if(value != null && value.Length > MaximumDescriptionLength)
                {
                    throw new TemplateException(Resource.DescriptionLengthError);
                }
                _description = value;
            }
        }

        /// <summary>
        /// Whether the template contains a moisture trait or not.
        /// </summary>
        public bool HasMoisture => DataSourcesAndDependencies.Keys.Any(t => t.Name == ReservedTraits.Moisture);

        /// <summary>
        /// Whether the template contains a test weight trait or not.
        /// </summary>
        public bool HasTestWeight => DataSourcesAndDependencies.Keys.Any(t => t.Name == ReservedTraits.TestWeight);

        /// <summary>
        /// Whether the template contains a weight or not.
        /// </summary>
        public bool HasWeight => DataSourcesAndDependencies.Keys.Any(t => t.Name == ReservedTraits.Weight);

        /// <summary>
        /// The name of the template.
        /// </summary>
        public string Name
        {
            get => _name;
            private set
            {
                int length = value.Length;
                if(length > MaximumStringLength || length == 0)
                {
                    throw new TemplateException(Resource.NameLengthError);
                }
                _name = value;
            }
        }

        /// <summary>
        /// Gets in trait in post plot mode.
        /// </summary>
        /// <remarks>Not logged.</remarks>
        [Destructurama.Attributed.NotLogged]
        public IList<Trait> PostPlotTraits => CustomTraits.Where(t => t.CollectPostPlot).ToList();

        /// <summary>
        /// Gets in trait in preplot mode.
        /// </summary>
        /// <remarks>Not logged.</remarks>
        [Destructurama.Attributed.NotLogged]
        public IList<Trait> PrePlotTraits => CustomTraits.Where(t => !t.CollectPostPlot).ToList();

        /// <summary>
        /// All traits of the template: the data sources, their dependencies, and the pre and post plot traits,
        /// without duplicate names.
        /// </summary>
        [Destructurama.Attributed.LogWithName("Traits")]
        public IList<Trait> AllTraits
        {
            get
            {
               // Adds data sources with their dependencies, then pre-plot and post-plot traits.
               // Distinct keeps the first trait with each name, so a data source wins over a
               // custom trait with the same name.
               var allTraits = new List<Trait>();
               foreach(var kvp in DataSourcesAndDependencies)
               {
                   allTraits.Add(kvp.Key);
                   allTraits.AddRange(kvp.Value);
               }

               allTraits.AddRange(PrePlotTraits);
               allTraits.AddRange(PostPlotTraits);

               // don't include duplicate trait names
               return allTraits.Distinct(new TraitNameEqualityComparer()).ToList();
            }
        }

        /// <summary>
        /// An internal list of custom traits associated with this template.
        /// </summary>
        /// <remarks>Not logged.</remarks>
        [Destructurama.Attributed.NotLogged]
        public IList<Trait> CustomTraits { get; private set; }

        #region Comparisons

        public static bool operator ==(Template left, Template right) => Equals(left, right);

        public static bool operator !=(Template left, Template right) => !Equals(left, right);

        public override bool Equals(object obj)
        {
            if(ReferenceEquals(null, obj))
            {
                return false;
            }
            if(ReferenceEquals(this, obj))
            {
                return true;
            }
            if(obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((Template) obj);
        }

        protected bool Equals(Template other)
        {
            // Custom traits must match in order. Data sources must have the same keys and
            // matching dependencies in both templates.
            return _description == other._description && _name == other._name &&
                   _dataSourcesAndDependencies.Count == other._dataSourcesAndDependencies.Count &&
                   _customTraits.SequenceEqual(other._customTraits) && _dataSourcesAndDependencies.All(kvp =>
                   {
                       IList<Trait> dependencies;
                       return (other._dataSourcesAndDependencies.TryGetValue(kvp.Key, out dependencies) &&
                               kvp.Value.SequenceEqual(dependencies));
                   });
        }

        public override int GetHashCode()
        {
            // Combines the collection sizes rather than their references, so equal templates
            // with separate lists give the same hash.
            return HashCode.Combine(Description, Name, _customTraits.Count, _dataSourcesAndDependencies.Count);
        }

        #endregion
    }
}
