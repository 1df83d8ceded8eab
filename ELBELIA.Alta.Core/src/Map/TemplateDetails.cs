using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// This holds the internal information about templates when they are passed to the storage layer.
    /// </summary>
    public class TemplateDetails
    {
        /// <summary>
        /// Sort order and template ID allow zero; trait ID must be at least 1.
        /// </summary>
        private int _sortOrder;
        private int _templateId;
        private int _traitId;

        /// <summary>
        /// The sort order for the template.
        /// </summary>
        public int SortOrder
        {
            get => _sortOrder;

            set
            {
                if(value < 0)
                    throw new TemplateException(Resource.NegativeNumberError);

                _sortOrder = value;
            }
        }

        /// <summary>
        /// The unique identifier value for the template.
        /// </summary>
        public int TemplateId
        {
            get => _templateId;
            set
            {
                if(value < 0)
                    throw new TemplateException(Resource.NegativeNumberError);

                _templateId = value;
            }
        }

        /// <summary>
        /// The unique identifier value for the associated template.
        /// </summary>
        public int TraitId
        {
            get => _traitId;
            set
            {
                // Zero is rejected here, unlike the other two IDs, so an unset trait ID cannot be
                // stored.
                if(value <= 0)
                    throw new TemplateException(Resource.ZeroOrNegativeNumberError);

                _traitId = value;
            }
        }
    }
}
