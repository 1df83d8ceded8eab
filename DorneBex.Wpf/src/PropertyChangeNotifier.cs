using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace DorneBex.Wpf {
	/// <summary>
	/// A change notification interface between a source and a target  
	/// Implements thee change property on the notifier to facilitate the sync of data 
	/// </summary>
	public sealed class PropertyChangeNotifier : DependencyObject, IDisposable {

		/// <summary>
		/// Construct the change notifier for the property defined by the path for the source dependency object
		/// </summary>
		/// <param name="propertySource">The dependency object to get the property value from</param>
		/// <param name="path">A path describing the property to monitor</param>
		public PropertyChangeNotifier(DependencyObject propertySource, string path)
			: this(propertySource, new PropertyPath(path)) { }

		/// <summary>
		/// Construct the change notifier for the specifed dependency property
		/// </summary>
		/// <param name="propertySource">The dependency object to monitor the property for</param>
		/// <param name="property">The dependency property to moniter for updates</param>
		public PropertyChangeNotifier(DependencyObject propertySource, DependencyProperty property)
			: this(propertySource, new PropertyPath(property)) { }

		/// <summary>
		/// Construct the change notifier for the specifed dependency property
		/// </summary>
		/// <param name="propertySource">the dependency object to monitor for changes in the property</param>
		/// <param name="property">The property definition to monitor for changes</param>
		public PropertyChangeNotifier(DependencyObject propertySource, PropertyPath property) {

			if (propertySource == null) {
				throw new ArgumentNullException("propertySource");
			}

			if (property == null) {
				throw new ArgumentNullException("property");
			}

			// A one-way binding copies each change of the source property into Value, which fires
			// ValueChanged; the source needs no change notification of its own.
			var binding = new Binding {Path = property, Mode = BindingMode.OneWay, Source = propertySource};
			// The binding stays until Dispose, so the source keeps pushing values and raising
			// events until then.
			BindingOperations.SetBinding(this, ValueProperty, binding);
		}

		/// <summary>
		/// The dependency property definition for the property changed notifier Value property
		/// </summary>
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(object), typeof(PropertyChangeNotifier),
																	new FrameworkPropertyMetadata(null, OnPropertyChanged));

		/// <summary>
		/// The value of the monitored property, updates are posted whenever the value changes
		/// </summary>
		[Category("Behavior")]
		[Bindable(true)]
		[Description("Returns/sets the value of the property")]
		public object Value {
			// Setting Value directly also raises ValueChanged. A OneWay binding is removed by that
			// set, so this notifier stops following the source afterwards.
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		/// <summary>
		/// Clearing the binding stops updates from the source; Value keeps the last value it
		/// received.
		/// </summary>
		public void Dispose() {
			BindingOperations.ClearBinding(this, ValueProperty);
		}

		/// <summary>
		/// A callback for when the value of the property is updated, raises the ValueChanged event
		/// </summary>
		/// <param name="d">A reference to the depencency object on which the property was updated</param>
		/// <param name="e">The dependency property change event data</param>
		private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var notifier = (PropertyChangeNotifier) d;
			// The event gives no old or new value; handlers read Value to get the current one.
			notifier.ValueChanged?.Invoke(notifier, EventArgs.Empty);
		}

		/// <summary>
		/// Event raised when the property value has updated 
		/// </summary>
		public event EventHandler? ValueChanged;
	}
}
