/*
 * Creates a SQL Server Compact database file, optionally runs schema statements against it, and
 * can return it wrapped in a SqlCeDatabase subtype. Each public path first builds the file through
 * SqlCeEngine, then LoadSchema opens an exclusive connection and runs each non-blank statement in
 * list order. SqlCeException failures become DatabaseException subtypes through the shared
 * SqlCeErrorHandler, and a failing statement is reported as a SchemaUpdateException that names it.
 */
using DorneBex.Data.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;

namespace DorneBex.Data.SqlCe
{
    public class SqlCeDatabaseCreator
    {
        private readonly SqlCeErrorHandler _errorHandler = new SqlCeErrorHandler();

        public T CreateDatabase<T>(string fileName)
            where T : SqlCeDatabase
        {
            CreateDatabaseFile(fileName);

            // Activator needs T to have a public constructor taking the file name as a string,
            // otherwise it throws at runtime.
            return (T)Activator.CreateInstance(typeof(T), fileName);
        }

        public T CreateDatabase<T>(string fileName, IList<string> schemaSqlQueries)
            where T : SqlCeDatabase
        {
            CreateDatabaseFile(fileName);
            // The file must exist before LoadSchema opens a connection to it, and the instance is
            // created only after the schema is in place.
            LoadSchema(fileName, schemaSqlQueries);

            return (T)Activator.CreateInstance(typeof(T), fileName);
        }

        public void CreateDatabase(string fileName, IList<string> schemaSqlQueries)
        {
            CreateDatabaseFile(fileName);
            LoadSchema(fileName, schemaSqlQueries);
        }

        public void LoadSchema(string fileName, IEnumerable<string> schemaSqlQueries)
        {
            var parameters = new SqlCeConnectionParameters
            {
                DataSource = fileName,
                FileMode = SqlCeFileMode.Exclusive
            };
            var connectionString = SqlCeConnectionStringFactory.GetSqlCeConnectionString(parameters);

            try
            {
                using (var connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();

                    foreach (var schemaSqlQuery in schemaSqlQueries)
                    {
                        var trimmedQuery = schemaSqlQuery.Trim();

                        // Blank or whitespace-only entries are skipped; the trimmed text is used
                        // only for this check and the error message, and the statement runs as
                        // given. A null list or null entry throws outside the SqlCeException
                        // handlers.
                        if (!string.IsNullOrEmpty(trimmedQuery))
                        {
                            try
                            {
                                using (var command = connection.CreateCommand())
                                {
                                    command.CommandType = CommandType.Text;
                                    command.CommandText = schemaSqlQuery;
                                    command.ExecuteNonQuery();
                                }
                            }
                            catch (SqlCeException ex)
                            {
                                var databaseException = _errorHandler.GetDatabaseException(ex);
                                // The mapped DatabaseException becomes the inner exception, so
                                // callers get both the failing statement and the specific cause.
                                throw new SchemaUpdateException("Unable to update schema. Error occurred with the following query: " + trimmedQuery,
                                    databaseException);
                            }
                        }
                    }
                }
            }
            catch (SqlCeException ex)
            {
                // Catches SqlCeException raised outside a single statement, such as when opening
                // the connection; the handler always throws.
                _errorHandler.ThrowDatabaseException(ex);
            }
        }

        private void CreateDatabaseFile(string fileName)
        {
            var parameters = new SqlCeCreationParameters { DataSource = fileName };
            var connectionString = SqlCeConnectionStringFactory.GetSqlCeCreationString(parameters);

            try
            {
                using (var engine = new SqlCeEngine(connectionString))
                {
                    engine.CreateDatabase();
                }
            }
            catch (SqlCeException ex)
            {
                _errorHandler.ThrowDatabaseException(ex);
            }
        }
    }
}
