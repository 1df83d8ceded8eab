/*
 * Builds SQL Server Compact connection and creation strings from the parameter objects by
 * reflection. ParseSqlCeConnectionProperties walks the public properties of the given object and
 * keeps those tagged with SqlCeConnectionStringPropertyAttribute whose value differs from the
 * tagged default. It writes each one as a key/value pair, first turning the two enum types into
 * their connection-string wording. The public methods only choose which parameter object to pass
 * in.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace DorneBex.Data.SqlCe
{
    public static class SqlCeConnectionStringFactory
    {
        private const string AutoshrinkThresholdFormat = "Autoshrink Threshold = {0};";
        private const string CaseSensitiveFormat = "Case Sensitive = '{0}';";
        private const string DataSourceFormat = "Data Source = '{0}';";
        private const string DefaultLockEscalationFormat = "Default Lock Escalation = {0};";
        private const string DefaultLockTimeoutFormat = "Default Lock Timeout = {0};";
        private const string EncryptFormat = "Encrypt = '{0}';";
        private const string EncryptionModeFormat = "Encryption Mode = '{0}';";
        private const string EnlistFormat = "Enlist = '{0}';";
        private const string FileModeFormat = "File Mode = '{0}';";
        private const string FlushIntervalFormat = "Flush Interval = {0};";
        private const string LocaleIdentifierFormat = "LCID = {0};";
        private const string MaxBufferSizeFormat = "Max Buffer Size = {0};";
        private const string MaxDatabaseSizeFormat = "Max Database Size = {0}";
        private const string PasswordFormat = "Password = '{0}';";
        private const string PersistSecurityInfoFormat = "Persist Security Info = '{0}';";
        private const string TempFileMaxSizeFormat = "Temp File Max Size = {0};";
        private const string TempPathFormat = "Temp Path = '{0}';";

        public static string GetSqlCeConnectionString(SqlCeConnectionParameters parameters)
        {
            return GetStringForSqlCeConnectionParameters(parameters);
        }

        public static string GetSqlCeCreationString(SqlCeCreationParameters parameters)
        {
            // Joins the output of the two helpers, and each helper scans every public property of
            // the object's runtime type, inherited ones included.
            return GetStringForSqlCeConnectionParameters(parameters) + GetStringForSqlCeCreationParameters(parameters);
        }

        private static string GetStringForSqlCeConnectionParameters(SqlCeConnectionParameters parameters)
        {
            return ParseSqlCeConnectionProperties(parameters, parameters.GetType().GetProperties());
        }

        private static string GetStringForSqlCeCreationParameters(SqlCeCreationParameters parameters)
        {
            return ParseSqlCeConnectionProperties(parameters, parameters.GetType().GetProperties());
        }

        private static string GetStringForSqlCeEncryptionMode(SqlCeEncryptionMode encryptionMode)
        {
            // Maps each named mode to its text; any other value yields an empty string, which is
            // still written out as the key with an empty value.
            return encryptionMode switch
            {
                SqlCeEncryptionMode.EngineDefault => "Engine Default",
                SqlCeEncryptionMode.PlatformDefault => "Platform Default",
                SqlCeEncryptionMode.Ppc2003Compatibility => "PPC2003 Compatibility",
                _ => string.Empty
            };
        }

        private static string GetStringForSqlCeFileMode(SqlCeFileMode fileMode)
        {
            // For example, SqlCeFileMode.SharedRead becomes "Shared Read"; an unnamed value gives
            // an empty string.
            return fileMode switch
            {
                SqlCeFileMode.Exclusive => "Exclusive",
                SqlCeFileMode.ReadWrite => "Read Write",
                SqlCeFileMode.SharedRead => "Shared Read",
                SqlCeFileMode.ReadOnly => "Read Only",
                _ => string.Empty
            };
        }

        private static string ParseSqlCeConnectionProperties(object source, IEnumerable<PropertyInfo> properties)
        {
            var sb = new StringBuilder();

            foreach (var propertyInfo in properties)
            {
                // A property without the attribute adds nothing to the string.
                var attribute = (SqlCeConnectionStringPropertyAttribute)Attribute.GetCustomAttribute(propertyInfo, typeof(SqlCeConnectionStringPropertyAttribute));

                if (attribute == null)
                {
                    continue;
                }

                var propertyValue = propertyInfo.GetValue(source, null);

                // Values equal to the default are skipped, so fresh parameters with only
                // DataSource set to a path give just the Data Source pair. Equals compares boxed
                // values, so the default must have the property's type: an int 60 matches 60, but
                // a long 60 would not.
                if (propertyValue.Equals(attribute.DefaultPropertyValue))
                {
                    continue;
                }

                // ToString covers the general case. The two enum checks below replace it because
                // the enum names, such as ReadWrite, differ from the mapped text, such as "Read
                // Write".
                var stringValue = propertyValue.ToString();

                if (propertyInfo.PropertyType == typeof(SqlCeEncryptionMode))
                {
                    stringValue = GetStringForSqlCeEncryptionMode((SqlCeEncryptionMode)propertyValue);
                }

                if (propertyInfo.PropertyType == typeof(SqlCeFileMode))
                {
                    stringValue = GetStringForSqlCeFileMode((SqlCeFileMode)propertyValue);
                }

                // The key comes from the attribute, so MaxDatabaseSize = 256 gives Max Database
                // Size = "256"; and pairs follow the order in which GetProperties returns them.
                sb.AppendFormat(
                    NumberFormatInfo.InvariantInfo, "{0} = \"{1}\";",
                    attribute.PropertyName, stringValue);
            }

            return sb.ToString();
        }
    }
}
