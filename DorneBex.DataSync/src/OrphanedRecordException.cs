/*
 * Exception for a record that cannot become a domain object because its record type is missing,
 * keeping the record's id, name and record type id.
 */
namespace DorneBex.DataSync
{
    public class OrphanedRecordException : Exception
    {
        public string RecordId { get; private set; }
        public string RecordName { get; private set; }
        public string RecordTypeId { get; private set; }
        /// <summary>
        /// The setters are private, so these values are fixed here.
        /// </summary>
        public OrphanedRecordException(string recordId, string recordName, string recordTypeId)
            : base($"Failed to convert record {recordName} with Id {recordId} to domain object because record type is missing.")
        {
            RecordId = recordId;
            RecordName = recordName;
            RecordTypeId = recordTypeId;
        }
    }
}
