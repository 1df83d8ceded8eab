/*
 * Turns an object into a Base64 string of Deflate-compressed XML or BinaryFormatter output, and
 * reverses it. Both directions must use the same binaryFormatter choice, since the decompressed
 * bytes go straight to the matching serializer.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace ELBELIA.Alta;

public static class SerializationHelper
{
	public static string SerializeToString( this ISerializable serializable, bool binaryFormater = false ) => SerializeToString( ( object )serializable, binaryFormater );

	public static string SerializeToString( object objectToSerialize, bool binaryFormatter = false )
	{
		using var input = new MemoryStream();

		if ( binaryFormatter )
		{
			IFormatter formatter = new BinaryFormatter();
			formatter.Serialize( input, objectToSerialize );
		}
		else
		{
			// Uses the object's runtime type, so a derived object writes its own members.
			var serializer = new XmlSerializer( objectToSerialize.GetType() );
			serializer.Serialize( input, objectToSerialize );
		}

		// Rewinds so that CopyTo reads the serialized bytes from the start rather than from the
		// end.
		input.Position = 0;

		using var output = new MemoryStream();
		using ( var deflateStream = new DeflateStream( output, CompressionMode.Compress ) )
		{
			input.CopyTo( deflateStream );
			// Closing flushes the last compressed block into output before ToArray, which a
			// MemoryStream still allows after it is closed.
			deflateStream.Close();
			return Convert.ToBase64String( output.ToArray() );
		}
	}

	public static T? Deserialize<T>( string serializedString, bool binaryFormatter = false )
	{
		using var input = new MemoryStream( Convert.FromBase64String( serializedString ) );
		return Deserialize<T>( input, binaryFormatter );
	}

	private static T? Deserialize<T>( Stream stream, bool binaryFormatter = false )
	{
		using var dStream = new DeflateStream( stream, CompressionMode.Decompress );
		using var outStream = new MemoryStream();
		dStream.CopyTo( outStream );
		dStream.Close();
		// Rewinds so that the serializer reads the decompressed data from its first byte.
		outStream.Seek( 0, SeekOrigin.Begin );

		if ( binaryFormatter )
		{
			var formatter = new BinaryFormatter();
			return ( T )formatter.Deserialize( outStream );
		}

		var serializer = new XmlSerializer( typeof( T ) );
		return ( T )serializer.Deserialize( outStream );
	}
}
