/*
 * Defines reading and writing a T object through either a file path or a stream.
 */
using System.IO;

namespace DorneBex.Core.Serialization;

public interface ISerializer<T>
{
	T Deserialize(string filePath);
	T Deserialize(Stream stream);
	void Serialize(Stream stream, T objectToSerialize);
	void Serialize(string filePath, T objectToSerialize);
}
