using System.Xml;
using System.Xml.Serialization;

namespace DorneBex.Core.Serialization
{
    /// <summary>
    ///     Xml serializer for <see cref="T" /> strong-typed serialization operations.
    /// </summary>
    /// <typeparam name="T"> Generic type for serialization purposes.</typeparam>
    public class XmlSerializer<T> : IXmlSerializer<T>
    {
        public XmlSerializer()
        {
            // Building an XmlSerializer is costly, so one instance is kept for the lifetime of
            // this object.
            _serializer = new XmlSerializer(typeof(T));
        }

        public XmlSerializer(Type[] extraTypes)
        {
            _serializer = new XmlSerializer(typeof(T), extraTypes);
        }

        public bool CanDeserialize(XmlReader xmlReader)
        {
            return _serializer.CanDeserialize(xmlReader);
        }

        /// <summary>
        ///     Deserializes the Xml located at the specified path into an instance of a <see cref="T" /> instance.
        /// </summary>
        /// <param name="filePath"> Path to a file that contains Xml.</param>
        /// <returns><see cref="T" />.</returns>
        public T Deserialize(string filePath)
        {
            // Shared read access so other readers can open the file at the same time.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Deserialize(stream);
            }
        }

        /// <summary>
        ///     Deserializes the Xml located at the specified stream into an instance of a <see cref="T" /> instance.
        /// </summary>
        /// <param name="stream"> Stream that contains Xml.</param>
        /// <returns><see cref="T" />.</returns>
        public T Deserialize(Stream stream)
        {
            // The cast throws if the XML holds another type.
            return (T)_serializer.Deserialize(stream)!;
        }

        /// <summary>
        ///     Deserializes the Xml located at the specified text reader into an instance of a <see cref="T" />.
        /// </summary>
        /// <param name="textReader"> <see cref="TextReader" /> that contains Xml.</param>
        /// <returns><see cref="T" />.</returns>
        public T Deserialize(TextReader textReader)
        {
            return (T)_serializer.Deserialize(textReader)!;
        }

        /// <summary>
        ///     Deserializes the Xml located at the specified xml reader into an instance of a <see cref="T" />.
        /// </summary>
        /// <param name="xmlReader"> <see cref="XmlReader" /> that contains Xml.</param>
        /// <returns><see cref="T" />.</returns>
        public T Deserialize(XmlReader xmlReader)
        {
            return (T)_serializer.Deserialize(xmlReader)!;
        }

        public T Deserialize(XmlReader xmlReader, string encodingStyle)
        {
            return (T)_serializer.Deserialize(xmlReader, encodingStyle)!;
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="Stream" />.
        /// </summary>
        /// <param name="stream">The <see cref="Stream" />.</param>
        /// <param name="objectToSerialize">The <see cref="objectToSerialize" />.</param>
        public void Serialize(Stream stream, T objectToSerialize)
        {
            _serializer.Serialize(stream, objectToSerialize);
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="filePath" />..
        /// </summary>
        /// <param name="filePath">The file path to serialize the object to.</param>
        /// <param name="objectToSerialize">The objectToSerialize instance to serialize to the specified file.</param>
        public void Serialize(string filePath, T objectToSerialize)
        {
            // Create truncates any existing file, so a shorter document leaves no stale tail.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                Serialize(stream, objectToSerialize);
            }
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="TextWriter" />.
        /// </summary>
        /// <param name="textWriter"> The <see cref="TextWriter" />.</param>
        /// <param name="objectToSerialize"> The objectToSerialize instance to serialize to the specified TextWriter.</param>
        public void Serialize(TextWriter textWriter, T objectToSerialize)
        {
            _serializer.Serialize(textWriter, objectToSerialize);
        }

        /// <summary>
        ///     Serializes the specified <paramref name="objectToSerialize" />
        ///     with <paramref name="xmlWriter" />.
        /// </summary>
        /// <param name="xmlWriter"> <see cref="XmlWriter" />  The xmlWriter to serialize the object with.</param>
        /// <param name="objectToSerialize"> The objectToSerialize instance to serialize.</param>
        public void Serialize(XmlWriter xmlWriter, T objectToSerialize)
        {
            _serializer.Serialize(xmlWriter, objectToSerialize);
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="filePath" />.
        /// </summary>
        /// <param name="filePath"> The file path to serialize the object to.</param>
        /// <param name="objectToSerialize"> The objectToSerialize instance to serialize to the specified file.</param>
        /// <param name="namespaces"> Creates a collection of XML namespaces and prefixes for use during serialization.</param>
        public void Serialize(string filePath, T objectToSerialize,
            XmlSerializerNamespaces namespaces)
        {
            // Create truncates any existing file before writing.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                Serialize(stream, objectToSerialize, namespaces);
            }
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="Stream" />.
        /// </summary>
        /// <param name="stream"> The <see cref="Stream" />.</param>
        /// <param name="objectToSerialize"> The objectToSerialize instance to serialize to the specified stream.</param>
        /// <param name="namespaces"> Creates a collection of XML namespaces and prefixes for use during serialization.</param>
        public void Serialize(Stream stream, T objectToSerialize, XmlSerializerNamespaces namespaces)
        {
            _serializer.Serialize(stream, objectToSerialize, namespaces);
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="TextWriter" />.
        /// </summary>
        /// <param name="textWriter">The <see cref="TextWriter" />.</param>
        /// <param name="objectToSerialize">The objectToSerialize instance to serialize to the specified stream.</param>
        /// <param name="namespaces">Creates a collection of XML namespaces and prefixes for use during serialization.</param>
        public void Serialize(TextWriter textWriter, T objectToSerialize,
            XmlSerializerNamespaces namespaces)
        {
            _serializer.Serialize(textWriter, objectToSerialize, namespaces);
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="XmlWriter" />.
        /// </summary>
        /// <param name="xmlWriter">The <see cref="XmlWriter" />.</param>
        /// <param name="objectToSerialize">The objectToSerialize instance to serialize to the specified stream.</param>
        /// <param name="namespaces">Creates a collection of XML namespaces and prefixes for use during serialization.</param>
        public void Serialize(XmlWriter xmlWriter, T objectToSerialize, XmlSerializerNamespaces namespaces)
        {
            _serializer.Serialize(xmlWriter, objectToSerialize, namespaces);
        }

        /// <summary>
        ///     Serializes the specified <see cref="objectToSerialize" /> instance
        ///     with the specified <see cref="XmlWriter" />.
        /// </summary>
        /// <param name="xmlWriter">The <see cref="XmlWriter" />.</param>
        /// <param name="objectToSerialize">The objectToSerialize instance to serialize to the specified stream.</param>
        /// <param name="namespaces">Creates a collection of XML namespaces and prefixes for use during serialization.</param>
        /// <param name="encodingStyle">The SOAP encoding style to be used to read the XML document.</param>
        public void Serialize(XmlWriter xmlWriter, T objectToSerialize,
            XmlSerializerNamespaces namespaces, string encodingStyle)
        {
            _serializer.Serialize(xmlWriter, objectToSerialize, namespaces, encodingStyle);
        }

        private readonly XmlSerializer _serializer;
    }
}
