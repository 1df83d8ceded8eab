namespace DorneBex.Mvvm.ViewModel;

/// <summary>
/// Allows a property changed notification to be raised from outside the object.
/// </summary>
internal interface INotifyPropertyChangedInjector
{
	/// <summary>
	/// Raise the property changed event for a property.
	/// </summary>
	/// <param name="propertyName"></param>
	void InjectRaisePropertyChanged(string propertyName);
}
