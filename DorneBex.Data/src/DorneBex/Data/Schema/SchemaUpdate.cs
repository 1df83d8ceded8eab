using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorneBex.Data.Schema
{
    /// <summary>
    /// One step of a database's update path: the script that takes the schema from
    /// PreUpdateVersion to PostUpdateVersion, with an optional finalizer run after it.
    /// </summary>
    public class SchemaUpdate
    {
        private readonly IPostSchemaUpdateFinalizer _finalizer;
        private readonly string _schema;

        public SchemaUpdate(SchemaVersion preUpdateVersion, SchemaVersion postUpdateVersion, string schema)
            : this(preUpdateVersion, postUpdateVersion, schema, null)
        {
        }

        public SchemaUpdate(SchemaVersion preUpdateVersion, SchemaVersion postUpdateVersion, string schema, IPostSchemaUpdateFinalizer finalizer)
        {
            PreUpdateVersion = preUpdateVersion;
            PostUpdateVersion = postUpdateVersion;
            _schema = schema;
            _finalizer = finalizer;
        }

        public SchemaVersion PostUpdateVersion { get; }

        public SchemaVersion PreUpdateVersion { get; }

        public IPostSchemaUpdateFinalizer GetPostSchemaUpdateFinalizer()
        {
            return _finalizer;
        }

        /// <summary>
        /// Splits the script into its statements on lines holding only "GO"; blank pieces are
        /// dropped.
        /// </summary>
        public IList<string> GetSchema()
        {
            if (string.IsNullOrEmpty(_schema))
            {
                return new List<string>();
            }

            return Regex.Split(_schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(query => !string.IsNullOrWhiteSpace(query))
                .ToList();
        }
    }
}
