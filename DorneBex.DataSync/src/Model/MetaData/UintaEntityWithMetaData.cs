using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    /// Base class for common .UINTA file entities that also have associated metadata
    /// </summary>
    internal abstract record UintaEntityWithMetaData<T> : UintaEntity
            where T : MetaDataBase
    {
        // Types

        #region Backing Fields

        private string? _metaData;

        #endregion

        // Initialization

        #region Initialization

        /// <summary>
        /// Initializes a new instance of the UintaEntityWithMetaData with the given entity type and optional owner id
        /// </summary>
        protected UintaEntityWithMetaData(UintaDataType EntityType, string? OwnedById = null) : base(EntityType, OwnedById)
        {
        }

        #endregion

        /// <summary>
        /// Gets or sets the serialized metadata.
        /// </summary>
        [JsonProperty("metaData")]
        [JsonConverter(typeof(JsonStringConverter))]
        protected internal string? MetaDataString
        {
            // Metadata is held as a JSON string and parsed on demand; JsonStringConverter handles
            // how this string is written in the entity JSON.
            get => _metaData;
            set => _metaData = value;
        }

        /// <summary>
        /// Reads the metadata as a dictionary. Custom and known properties can be read this way.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyDictionary<string, object>? DeserializeMetaDataDictionary()
        {
            // With no metadata string, null is returned instead of an empty dictionary, so callers
            // must tell the two apart.
            if (MetaDataString != null)
            {
                // Nested objects come back as whatever the shared serializer settings produce for
                // object values, not as typed metadata.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(MetaDataString, JsonSerializeHelper.SerializerSettings);
            }

            return null;
        }

        // Private Methods

        #region Private Methods

        /// <summary>
        /// Serializes the provided metaData object into our in-memory string format
        /// </summary>
        /// <param name="metaData"></param>
        protected void SerializeMetaData(MetaDataBase? metaData)
        {
            // Passing null clears the stored metadata instead of writing a JSON null.
            MetaDataString = metaData?.Serialize();
        }

        #endregion

        // Public Methods

        #region Public Methods

        /// <summary>
        /// Deserializes the meta data string in memory into an object of proper type
        /// </summary>
        /// <returns>Object of type T, or null when no metadata is set</returns>
        public T? DeserializeMetaData()
        {
            // Each call parses the string again and returns a new instance, so changes to the
            // result are not kept until SerializeMetaData is called with it.
            if (MetaDataString != null)
            {
                return MetaDataBase.Deserialize<T>(MetaDataString);
            }
            // For a reference type T this is null.
            return default;
        }

        #endregion

        // Deconstruct

        /// <summary>
        /// Deconstruct some properties of this class.
        /// </summary>
        public void Deconstruct(out UintaDataType EntityType, out string? OwnedById)
        {
            EntityType = this.EntityType;
            OwnedById = this.OwnedById;
        }
    }
}
