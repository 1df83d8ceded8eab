using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views
{
    /// <summary>
    /// Reusable displayer class for the list of traits. The class uses built-in multiselect capabilities from ListBox class.
    /// </summary>
    public partial class TraitSelectorListbox : ListBox
    {
        #region Variables

        // Used to decide to stop selection click events from updating TraitSelectorViewModel selection.
        private bool _updatingSelection;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor function for this class.
        /// </summary>
        public TraitSelectorListbox()
        {
            BorderThickness = new Thickness(0);
            // Multiple mode lets each click toggle an item without modifier keys;
            // OnSelectionChanged relies on this to mirror toggles into SelectedTraits.
            SelectionMode = SelectionMode.Multiple;
            this.InitializeComponent();
        }

        #endregion

        #region Selection Properties

        /// <summary>
        /// A property that keeps track of what is currently being selected in the list.
        /// </summary>
        public IList SelectedTraits
        {
            get { return (IList)this.GetValue(SelectionProperty); }
            set { this.SetValue(SelectionProperty, value); }
        }

        /// <summary>
        /// A method for setting the SelectedTraits property.
        /// </summary>
        public static readonly DependencyProperty SelectionProperty = DependencyProperty.Register("SelectedTraits", typeof(IList), typeof(TraitSelectorListbox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectionPropertyChangedCallback));

        /// <summary>
        /// Runs whenever SelectedTraits is replaced, including from a two-way binding, and copies
        /// the new list into the ListBox selection.
        /// </summary>
        private static void OnSelectionPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listbox = (TraitSelectorListbox)d;
            listbox.UpdateSelection(e.NewValue as IList);
        }

        #endregion

        #region Selection Methods

        /// <summary>
        /// Override event handler to watch when the ListBox selected items are changed, and update the selected traits of an external source accordingly.
        /// </summary>
        /// <param name="e"> The selection changed event args. </param>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Skips mirroring while UpdateSelection is filling SelectedItems; otherwise clearing
            // SelectedItems there would remove entries from the very list being copied.
            if (SelectedTraits == null || _updatingSelection)
            {
                return;
            }

            if (e.RemovedItems != null)
            {
                foreach (var item in e.RemovedItems)
                {
                    // Removing an item the list does not hold leaves it unchanged under the IList
                    // contract.
                    SelectedTraits.Remove(item);
                }
            }

            if (e.AddedItems != null)
            {
                foreach (var item in e.AddedItems)
                {
                    // The Contains check keeps SelectedTraits free of duplicates when an item is
                    // already in it.
                    if (!SelectedTraits.Contains(item))
                    {
                        SelectedTraits.Add(item);
                    }
                }
            }

        }

        /// <summary>
        /// An event handler to watch when a change happens to the SelectedTraits property.
        /// </summary>
        /// <param name="selected"> A list of selected IItems T. </param>
        private void UpdateSelection(IList selected)
        {
            // A null list leaves the current ListBox selection as it is rather than clearing it.
            if (selected != null)
            {
                // Skips the copy when the bound list is the SelectedItems collection itself, since
                // clearing it would empty the source.
                if (selected.Equals(SelectedItems))
                {
                    return;
                }

                _updatingSelection = true;

                // Rebuilds the selection from scratch; duplicates in the source list are selected
                // only once.
                SelectedItems.Clear();
                foreach (var item in selected)
                {
                    if (!SelectedItems.Contains(item))
                    {
                        SelectedItems.Add(item);
                    }
                }

                // The flag is reset only on normal completion, so an exception while adding would
                // leave later user selections unmirrored.
                _updatingSelection = false;
            }
        }
        #endregion
    }
}
