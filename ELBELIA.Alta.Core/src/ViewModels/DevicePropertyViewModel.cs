/*
 * Shows one device property as display text, with the value and units formatted by
 * DevicePropertyFormatter into generated observable properties. The constructor subscribes to the
 * property's ValueReceived and QueryError events, and Dispose removes both handlers. Both handlers
 * lock one shared object, so a value refresh and an error message cannot interleave. The
 * description comes from the property itself and otherwise from an optional description provider
 * in the current application language.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.ViewModels;

public sealed partial class DevicePropertyViewModel : ViewModelBase
{
    private readonly IDescriptionProvider _descriptions;
    private readonly IDeviceProperty _property;
    private readonly object _lock = new();

    [ObservableProperty]
    private string _propertyUnits;

    [ObservableProperty]
    private string _propertyValue;

    public DevicePropertyViewModel(IDeviceProperty property)
    {
        _property = property;
        // These subscriptions keep this view model reachable from the property until Dispose
        // detaches them.
        property.ValueReceived += PropertyValueReceived;
        property.QueryError += WhenPropertyQueryErrorOccurs;

        // The value is formatted only when one is present; units are set whenever the property has
        // them.
        if (property.Value != null)
            GetPropertyValue();

        GetPropertyUnits();
    }

    public DevicePropertyViewModel(IDeviceProperty property, IDescriptionProvider descriptions) : this(property)
    {
        // Chains to the first constructor, so initial formatting runs before _descriptions is
        // assigned.
        _descriptions = descriptions;
    }

    public bool HasDescription => !string.IsNullOrEmpty(PropertyDescription);

    public string PropertyDescription
    {
        get
        {
            // A blank or whitespace-only text on the property counts as missing; with no provider
            // the result is null.
            if (!string.IsNullOrWhiteSpace(_property.Description))
                return _property.Description;

            return _descriptions?.GetDescription(_property.Name, AltaInstanceManager.CurrentApplicationTwoLetterIsoLanguageName);
        }
    }

    public string PropertyDisplayName => _property.DisplayName;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _property.ValueReceived -= PropertyValueReceived;
        _property.QueryError -= WhenPropertyQueryErrorOccurs;
    }

    private void GetPropertyUnits()
    {
        if (_property.DevicePropertyUnits is not null)
            PropertyUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(_property.DevicePropertyUnits);
    }

    private void GetPropertyValue()
    {
        PropertyValue = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_property.Formatter, _property.DevicePropertyUnits, _property.Value);
    }

    private void PropertyValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        lock (_lock)
        {
            // Only events raised by an IDeviceDiagnostic refresh the display; other senders are
            // ignored.
            if (sender is IDeviceDiagnostic)
            {
                GetPropertyValue();
                GetPropertyUnits();
            }
        }
    }

    private void WhenPropertyQueryErrorOccurs(object sender, ExceptionEventArgs e)
    {
        lock (_lock)
        {
            // Units are cleared so the error text is not shown with a stale unit.
            PropertyUnits = string.Empty;
            PropertyValue = Properties.Resource.DiagnosticPropertyViewModel_WhenPropertyQueryErrorOccurs_Error;
        }
    }
}
