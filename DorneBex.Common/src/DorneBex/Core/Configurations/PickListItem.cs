/*
 * Wraps any value with a display name and an optional description for a pick list; equality and
 * hashing depend only on the wrapped Item.
 */
namespace DorneBex.Core.Configurations
{
	public class PickListItem
	{
		public PickListItem(object item, string displayName)
		{
			this.Item = item;
			this.DisplayName = displayName;
			this.IsSelectable = true;
		}

		public object Item { get; }

		public string DisplayName { get; }

		public bool IsSelectable { get; protected set; }

		public string Description { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// Requires the exact runtime type, so a subclass instance never equals a base
			// instance, even with the same Item.
			if (obj.GetType() != this.GetType())
			{
				return false;
			}

			return this.Equals((PickListItem)obj);
		}

		public override int GetHashCode()
		{
			if (this.Item == null)
			{
				// A null Item hashes to 0, which agrees with Equals treating two null Items as
				// equal.
				return 0;
			}

			return this.Item.GetHashCode();
		}

		protected bool Equals(PickListItem other)
		{
			return Equals(this.Item, other.Item);
		}
	}
}
