/*
 * Defines the records that describe a map project and the small value types they carry.
 * MapProjectIdentifier pairs a display name with an Id. For legacy projects the Id is the full
 * path of a .hmf file, which ForLegacyFile builds and TryGetLegacyFilePath reads back.
 * SystemMapInfo holds the identifier with an optional description and creation date, and
 * SystemCloudMapInfo adds whether the map is downloaded. MapDescription and MapCreationDate are
 * compared by the value they wrap.
 */
using global::DorneBex.Core.IO;
using global::System;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Storage.System
{
	/// <summary>
	/// Id is marked LogPropertyIgnore so structured logging leaves it out, and for legacy maps it
	/// holds a file path.
	/// </summary>
	public record MapProjectIdentifier(string Name, [property: LogPropertyIgnore] string Id)
	{
		public static MapProjectIdentifier ForLegacyFile(FilePath mapFilePath)
		{
			ArgumentNullException.ThrowIfNull(mapFilePath);

			if (!mapFilePath.HasExtension(".hmf")) throw new InvalidOperationException("A project must have the .hmf to be considered legacy.");

			// For maps/city.hmf the name becomes city and the Id the whole path string.
			return new MapProjectIdentifier(mapFilePath.NameWithoutExtension, (string)mapFilePath);
		}

		/// <summary>
		/// Any blank Id, or one without a .hmf extension, returns false with a null path, so
		/// non-legacy Ids are not read as files.
		/// </summary>
		public bool TryGetLegacyFilePath(out FilePath? legacyFilePath)
		{
			if (string.IsNullOrWhiteSpace(this.Id))
			{
				legacyFilePath = null;
				return false;
			}

			var filePath = new FilePath(this.Id);

			if (!filePath.HasExtension(".hmf"))
			{
				legacyFilePath = null;
				return false;
			}

			legacyFilePath = filePath;
			return true;
		}
	}

	public record SystemCloudMapInfo : SystemMapInfo
	{
		public SystemCloudMapInfo(MapProjectIdentifier projectIdentifier, bool isDownloaded, MapDescription? description = null, MapCreationDate? creationDate = null)
			: base(projectIdentifier, description, creationDate)
		{
			this.IsDownloaded = isDownloaded;
		}

		public bool IsDownloaded { get; }
	}

	public record SystemMapInfo(MapProjectIdentifier ProjectIdentifier, MapDescription? Description = null, MapCreationDate? CreationDate = null);

	public sealed class MapCreationDate : IEquatable<MapCreationDate>
	{
		public bool Equals(MapCreationDate? other)
		{
			if (other is null) return false;
			if (ReferenceEquals(this, other)) return true;

			return this.Value.Equals(other.Value);
		}

		public override bool Equals(object? obj) => ReferenceEquals(this, obj) || (obj is MapCreationDate other && this.Equals(other));

		public override int GetHashCode() => HashCode.Combine(this.Value);

		public static bool operator ==(MapCreationDate? left, MapCreationDate? right) => Equals(left, right);

		public static bool operator !=(MapCreationDate? left, MapCreationDate? right) => !Equals(left, right);

		public MapCreationDate(DateTime creationDate)
		{
			this.Value = creationDate;
		}

		public DateTime Value { get; }

		/// <summary>
		/// A null date converts to the current local time instead of throwing.
		/// </summary>
		public static implicit operator DateTime(MapCreationDate? mapCreationDate) => mapCreationDate?.Value ?? DateTime.Now;

		public static explicit operator MapCreationDate(DateTime creationDate) => new(creationDate);

		/// <summary>
		/// Only the offset's DateTime part is kept, so the offset itself is dropped.
		/// </summary>
		public static explicit operator MapCreationDate(DateTimeOffset creationDate) => new(creationDate.DateTime);

		/// <summary>
		/// The "o" format gives a round-trip ISO 8601 string.
		/// </summary>
		public override string ToString() => this.Value.ToString("o");
	}

	public sealed class MapDescription : IEquatable<MapDescription>
	{
		private const int MaximumDescriptionLength = 200;

		public bool Equals(MapDescription? other)
		{
			if (other is null) return false;
			if (ReferenceEquals(this, other)) return true;

			return this.Value == other.Value;
		}

		public override bool Equals(object? obj) => ReferenceEquals(this, obj) || (obj is MapDescription other && this.Equals(other));

		public override int GetHashCode() => HashCode.Combine(this.Value);

		public static bool operator ==(MapDescription? left, MapDescription? right) => Equals(left, right);

		public static bool operator !=(MapDescription? left, MapDescription? right) => !Equals(left, right);

		public MapDescription(string? description)
		{
			// Null is accepted and stored. Only strings longer than 200 characters are refused, so
			// a string of exactly 200 passes.
			if (description is not null && description.Length > MaximumDescriptionLength)
				throw new ArgumentException($"The map description cannot be more than {MaximumDescriptionLength} characters in length", nameof(description));

			this.Value = description;
		}

		public string? Value { get; }

		public static implicit operator string?(MapDescription? mapDescription) => mapDescription?.Value;

		public static explicit operator MapDescription(string? description) => new(description);

		public override string ToString() => this.Value!;
	}
}
