/*
 * Tags a parameter property with its connection-string key and default value; that default both
 * sets the property at construction and marks the values the string builder leaves out.
 */
namespace DorneBex.Data.SqlCe
{
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class SqlCeConnectionStringPropertyAttribute : Attribute
    {
        public SqlCeConnectionStringPropertyAttribute(string propertyName, object defaultPropertyValue)
        {
            PropertyName = propertyName;
            DefaultPropertyValue = defaultPropertyValue;
        }

        public object DefaultPropertyValue { get; }

        public string PropertyName { get; }
    }
}
