/*
 * Extends the generic serializer contract with XML entry points: text readers and writers,
 * XmlReader and XmlWriter, namespace prefix maps and an encoding style, plus a check on whether a
 * reader's content can be deserialized.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DorneBex.Core.Serialization;

public interface IXmlSerializer<T> : ISerializer<T>
{
	bool CanDeserialize(XmlReader xmlReader);
	T Deserialize(TextReader textReader);
	T Deserialize(XmlReader xmlReader);
	/// <summary>
	/// The encodingStyle argument mirrors the one XmlSerializer takes for SOAP-encoded XML.
	/// </summary>
	T Deserialize(XmlReader xmlReader, string encodingStyle);
	void Serialize(TextWriter textWriter, T objectToSerialize);
	void Serialize(XmlWriter xmlWriter, T objectToSerialize);
	/// <summary>
	/// The namespaces argument gives the prefixes the writer uses for XML namespaces in the output.
	/// </summary>
	void Serialize(string filePath, T objectToSerialize, XmlSerializerNamespaces namespaces);
	void Serialize(Stream stream, T objectToSerialize, XmlSerializerNamespaces namespaces);
	void Serialize(TextWriter textWriter, T objectToSerialize, XmlSerializerNamespaces namespaces);
	void Serialize(XmlWriter xmlWriter, T objectToSerialize, XmlSerializerNamespaces namespaces);
	void Serialize(XmlWriter xmlWriter, T objectToSerialize, XmlSerializerNamespaces namespaces, string encodingStyle);
}
