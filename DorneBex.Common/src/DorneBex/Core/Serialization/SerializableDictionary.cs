/*
 * Lets a Dictionary round-trip through XmlSerializer. Each entry is written as an item element
 * holding a key element and a value element, and each of those contains the key or value
 * serialized by its own XmlSerializer. WriteXml writes only the item elements, because the caller
 * writes the outer element. ReadXml consumes the outer element itself, so it must be entered
 * positioned on that element.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DorneBex.Core.Serialization
{
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// Returning null is the IXmlSerializable convention when no schema is supplied.
        /// </summary>
        public XmlSchema? GetSchema()
        {
            return (default);
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // IsEmptyElement has to be read before Read moves past the start tag. For a
            // self-closing element the method returns here with nothing added.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
            {
                return;
            }

            // Loops until the outer element's end tag. MoveToContent at the bottom skips
            // whitespace between items, so this test sees either the next item or that end tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader)!;
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader)!;
                reader.ReadEndElement();

                // Add throws on a duplicate key, so XML with a repeated key fails partway through,
                // with the earlier entries already added.
                Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (var key in Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                var value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
