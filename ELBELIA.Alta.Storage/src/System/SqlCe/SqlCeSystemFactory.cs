/*
 * Creates or opens the SQL CE system database file. The schema script is split on "GO" once per
 * factory and the batches reused; CreateSystemData builds a new file from them and opens it, while
 * OpenSystemData only opens an existing one.
 */
using ELBELIA.Alta.Storage.Properties;
using ELBELIA.Alta.Storage.System;
using DorneBex.Data.SqlCe;
using System.Text.RegularExpressions;

namespace ELBELIA.Alta.Storage.System.SqlCe;

public class SqlCeSystemFactory
{
    private readonly SqlCeDatabaseCreator _creator = new SqlCeDatabaseCreator();
    private string[]? _queries;

    public SqlCeSystemDatabase CreateDatabase(string file)
    {
        _queries ??= Regex.Split(ELBELIA.Alta.Storage.Properties.DatabaseResource.SystemDataSchema, "GO");
        return _creator.CreateDatabase<SqlCeSystemDatabase>(file, _queries);
    }

    public SqlCeSystemDatabase CreateSystemData(string file)
    {
        var data = CreateDatabase(file);
        data.Open();

        return data;
    }

    public SqlCeSystemDatabase OpenSystemData(string file)
    {
        var data = new SqlCeSystemDatabase(file);
        data.Open();

        return data;
    }
}
