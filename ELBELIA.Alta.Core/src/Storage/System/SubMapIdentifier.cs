/*
 * Wraps a sub-map name as an object compared by its string, where a null or blank value means
 * none. The public constructor passes its input through ThrowIfNullOrWhiteSpace, and None is built
 * by the private constructor, which leaves Value null. The explicit string conversion sends blank
 * or null strings to None rather than to a null reference.
 */
using global::System;

namespace ELBELIA.Alta.Storage.System
{
	public sealed class SubMapIdentifier : IEquatable<SubMapIdentifier>
	{
		public string? Value { get; }

		public bool IsNone => string.IsNullOrWhiteSpace(this.Value);

		private SubMapIdentifier()
		{
		}

		public SubMapIdentifier(string value)
		{
			this.Value = value.ThrowIfNullOrWhiteSpace();
		}

		/// <summary>
		/// Creates a new instance on each call, but any two None instances still compare equal
		/// because both Values are null.
		/// </summary>
		public static SubMapIdentifier None => new();

		public bool Equals(SubMapIdentifier? other)
		{
			if (other is null) return false;
			if (ReferenceEquals(this, other)) return true;

			return this.Value == other.Value;
		}

		public static implicit operator string?(SubMapIdentifier? identifier) => identifier?.Value;

		public static explicit operator SubMapIdentifier?(string? description)
		{
			if (!string.IsNullOrWhiteSpace(description)) return new SubMapIdentifier(description);

			return SubMapIdentifier.None;
		}

		public override bool Equals(object? obj) => ReferenceEquals(this, obj) || (obj is SubMapIdentifier other && this.Equals(other));

		/// <summary>
		/// None hashes to 0, which matches its null Value in Equals.
		/// </summary>
		public override int GetHashCode() => this.Value?.GetHashCode() ?? 0;

		public static bool operator ==(SubMapIdentifier? left, SubMapIdentifier? right) => Equals(left, right);

		public static bool operator !=(SubMapIdentifier? left, SubMapIdentifier? right) => !Equals(left, right);
	}
}
