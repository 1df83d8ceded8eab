/*
 * A configuration parameter that offers a list of PickListItem choices with one selected item, and
 * an event that announces a change to the list.
 */
namespace DorneBex.Core.Configurations
{
	using System;
	using System.Collections.Generic;

	public class PickListConfigurationParameter : ConfigurationParameter
	{
		public PickListConfigurationParameter(DeviceConfiguration parent, PickListItem selectedItem, IList<PickListItem> selectableItems)
			: base(parent, ConfigurationParameterType.PickList)
		{
			this.SelectedItem = selectedItem;
			// A null list becomes an empty one, so this constructor never leaves AvailableItems
			// null.
			this.AvailableItems = selectableItems ?? new List<PickListItem>();
		}

		protected PickListConfigurationParameter(DeviceConfiguration parent)
			: base(parent, ConfigurationParameterType.PickList)
		{
		}

		public event EventHandler AvailableItemsChanged;

		/// <summary>
		/// Only the public constructor assigns it; after the protected constructor it stays null
		/// unless a subclass overrides it.
		/// </summary>
		public virtual IList<PickListItem> AvailableItems { get; }

		public bool DisplayAsCombobox { get; set; }

		public PickListItem SelectedItem { get; set; }

		protected internal virtual void RaiseAvailableItemsChanged()
		{
			// The handler is copied to a local, so an unsubscribe between the null check and the
			// call cannot cause a null invocation.
			EventHandler handler = this.AvailableItemsChanged;

			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
