// ELBELIA.Alta.Storage.SQLite.Map.InternalTemplate.cs

using ELBELIA.Alta.Map;
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// Row type for the "Templates" table, keyed by name. Only Name and Description are persisted,
    /// and each conversion copies exactly those two values.
    /// </summary>
    [Table("Templates")]
    internal class InternalTemplate
    {
        #region Auto-Implemented Properties

        [MaxLength(200)]
        public string Description { get; set; }

        [MaxLength(50)]
        [PrimaryKey]
        public string Name { get; set; }

        #endregion Auto-Implemented Properties

        #region Public Methods

        public static InternalTemplate FromTemplate(Template template)
        {
            return new InternalTemplate
            {
                Description = template.Description,
                Name = template.Name
            };
        }

        /// <summary>
        /// The name has to go through the Template constructor, and the description is assigned
        /// afterwards.
        /// </summary>
        public Template ToTemplate()
        {
            return new Template(Name)
            {
                Description = Description
            };
        }

        #endregion Public Methods
    }
}
