using System.Collections.Generic;

namespace DorneBex.Data.Schema
{
    /// <summary>
    /// The update steps a database offers, in any order.
    /// </summary>
    public class SchemaUpdateList
    {
        public List<SchemaUpdate> SchemaUpdates { get; set; } = new List<SchemaUpdate>();

        /// <summary>
        /// Chains the steps starting at the given version, each step starting where the previous
        /// one ended. An empty list means there is nothing to update from that version.
        /// </summary>
        public IList<SchemaUpdate> GetUpdatePath(SchemaVersion currentVersion)
        {
            var path = new List<SchemaUpdate>();
            var version = currentVersion;

            // A step list that loops back on itself cannot yield more steps than it holds.
            while (path.Count < SchemaUpdates.Count)
            {
                var next = SchemaUpdates.Find(update => update.PreUpdateVersion == version);
                if (next == null)
                {
                    break;
                }

                path.Add(next);
                version = next.PostUpdateVersion;
            }

            return path;
        }
    }
}
