using System.Data.SqlServerCe;
using DorneBex.Data.Exceptions;

namespace DorneBex.Data.SqlCe
{
    /// <summary>
    /// Maps SqlCeException native error codes to specific DatabaseException types; unknown codes
    /// become a plain DatabaseException.
    /// </summary>
    public class SqlCeErrorHandler
    {
        public DatabaseException GetDatabaseException(SqlCeException sqlCeException)
        {
            var nativeError = sqlCeException.NativeError;

            switch (nativeError)
            {
                // A zero native error carries no engine code, so the HResult is examined instead.
                case 0:
                    // This is a generic SQL Compact Error. Check to see if there is an HResult error we can use
                    return ProcessSqlHResultError(sqlCeException);
                case 25035: // user does not have access to database
                    return new DatabaseFileSharingException(sqlCeException.Message, sqlCeException);
                case 25046: // database file not found
                    return new DatabaseFileNotFoundException(sqlCeException.Message, sqlCeException);
                case 25005: // Null column value is not valid
                    return new NullColumnInvalidException(sqlCeException.Message, sqlCeException);
                case 25008: // database encryption mode is invalid
                    return new InvalidDatabaseParameterException(sqlCeException.Message, sqlCeException);
                case 25009: // database path is invalid
                    return new InvalidDatabasePathException(sqlCeException.Message, sqlCeException);
                case 25010: // database filename is invalid
                    return new InvalidDatabaseFileNameException(sqlCeException.Message, sqlCeException);
                case 25025: // Foreign Key constraint is invalid
                    return new ForeignKeyConstraintException(sqlCeException.Message, sqlCeException);
                case 25026: // Primary Key constraint is invalid
                    return new PrimaryKeyConstraintException(sqlCeException.Message, sqlCeException);
                case 25011: // database file format is unexpected/unknown
                    return new UnknownDatabaseFileFormatException(sqlCeException.Message, sqlCeException);
                case 25016: // duplicate record
                    return new DuplicateRecordException(sqlCeException.Message, sqlCeException);
                // Disk full while writing the database.
                case 25037:
                    return new DiskFullForDatabaseException(sqlCeException.Message, sqlCeException);
                case 25114: // database file already exists
                    return new DatabaseFileAlreadyExistsException(sqlCeException.Message, sqlCeException);
                default:
                    return new DatabaseException(sqlCeException.Message, sqlCeException);
            }
        }

        /// <summary>
        /// Always throws; it never returns normally.
        /// </summary>
        public void ThrowDatabaseException(SqlCeException sqlCeException)
        {
            throw GetDatabaseException(sqlCeException);
        }

        private DatabaseException ProcessSqlHResultError(SqlCeException sqlCeException)
        {
            // Unchecked lets the HResult arithmetic wrap instead of throwing on overflow.
            unchecked
            {
                int sqlCeJetError;
                // these SqlCe error codes are derived from Jet database codes (Jet errors are 3000 series codes)
                if ((uint)sqlCeException.HResult > 0x80040000)
                {
                    // these are converted to decimal error codes by subtracting 0x80040000
                    sqlCeJetError = (int)(sqlCeException.HResult - 0x80040000L);
                }
                else
                {
                    // these are converted to decimal error codes by subtracting 0x40000
                    sqlCeJetError = sqlCeException.HResult - 0x40000;
                }

                switch (sqlCeJetError)
                {
                    case 3639: // Table not found
                        return new DatabaseTableDoesNotExistException(sqlCeException.Message, sqlCeException);
                    case 3647: // Table already exists
                        return new DatabaseTableAlreadyExistsException(sqlCeException.Message, sqlCeException);
                    default:
                        return new DatabaseException(sqlCeException.Message, sqlCeException);
                }
            }
        }
    }
}
