/*
 * Holds SQL Server Compact connection settings, with each property tagged with its
 * connection-string key and default value. The constructor copies those defaults into the
 * properties by reflection. SqlCeConnectionStringFactory later writes out only the properties
 * whose values differ from the same defaults.
 */
using System.Reflection;

namespace DorneBex.Data.SqlCe
{
    public class SqlCeConnectionParameters
    {
        public SqlCeConnectionParameters()
        {
            SetDefaultValues();
        }

        [SqlCeConnectionStringProperty("Autoshrink Threshold", 60)]
        public int AutoshrinkThreshold { get; set; }

        /// <summary>
        /// The empty default means an unset DataSource is left out of the generated string.
        /// </summary>
        [SqlCeConnectionStringProperty("Data Source", "")]
        public string DataSource { get; set; }

        [SqlCeConnectionStringProperty("Default Lock Escalation", 100)]
        public int DefaultLockEscalation { get; set; }

        [SqlCeConnectionStringProperty("Default Lock Timeout", 2000)]
        public int DefaultLockTimeout { get; set; }

        [SqlCeConnectionStringProperty("Enlist", false)]
        public bool Enlist { get; set; }

        [SqlCeConnectionStringProperty("Mode", SqlCeFileMode.ReadWrite)]
        public SqlCeFileMode FileMode { get; set; }

        [SqlCeConnectionStringProperty("Flush Interval", 10)]
        public int FlushInterval { get; set; }

        [SqlCeConnectionStringProperty("Max Buffer Size", 640)]
        public int MaxBufferSize { get; set; }

        [SqlCeConnectionStringProperty("Max Database Size", 128)]
        public int MaxDatabaseSize { get; set; }

        [SqlCeConnectionStringProperty("Password", "")]
        public string Password { get; set; }

        [SqlCeConnectionStringProperty("Persist Security Info", false)]
        public bool PersistSecurityInfo { get; set; }

        [SqlCeConnectionStringProperty("Temp File Max Size", 128)]
        public int TempFileMaxSize { get; set; }

        [SqlCeConnectionStringProperty("Temp Path", "")]
        public string TempPath { get; set; }

        protected void SetDefaultValues()
        {
            // GetType() returns the runtime type. So when a SqlCeCreationParameters is built, its
            // own tagged properties also receive their defaults here, even though this code runs
            // in the base constructor.
            var properties = GetType().GetProperties();

            foreach (var propertyInfo in properties)
            {
                if (Attribute.GetCustomAttribute(propertyInfo, typeof(SqlCeConnectionStringPropertyAttribute)) is not SqlCeConnectionStringPropertyAttribute attribute)
                {
                    continue;
                }

                // The boxed default must match the property type, for example 60 for the int
                // AutoshrinkThreshold; SetValue throws on a mismatch.
                propertyInfo.SetValue(this, attribute.DefaultPropertyValue, null);
            }
        }
    }
}
