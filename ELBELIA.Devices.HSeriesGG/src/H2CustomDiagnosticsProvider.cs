/*
 * Supplies the diagnostics screen for an H2 grain gauge: a tare button and a glean toggle button,
 * a category list, and a map from diagnostic category names to actuator views. The category list
 * holds an actuator view of the connected actuators. It adds a debug streaming view only when
 * developer mode is on and the device is the concrete H2GrainGage. Both buttons set IsBusy while
 * their async device work runs, so CanClick blocks a second click. They report failures as toast
 * notifications instead of rethrowing.
 */
using ELBELIA.Alta;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf.ViewModels;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Devices.HSeriesGG
{
  public partial class H2CustomDiagnosticsProvider : CustomDiagnosticsProvider
  {
    private readonly IApplicationSettingsProvider _applicationSettingsProvider;
    private readonly string _displayName;
    private readonly IH2GrainGage _h2;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Set to 2000 by the constructor and can be changed afterward.
    /// </summary>
    public int TareDelay { get; set; }

    public H2CustomDiagnosticsProvider(
        IH2GrainGage device,
        IApplicationSettingsProvider applicationSettingsProvider,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory,
        string? displayName = null)
        : base(device, viewFactory, viewModelLocator)
    {
      _h2 = device;
      _applicationSettingsProvider = applicationSettingsProvider ?? throw new ArgumentNullException(nameof(applicationSettingsProvider));
      _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
      // May be null; DisplayName then falls back to the device's own name.
      _displayName = displayName;
      TareDelay = 2000;
    }

    /// <summary>
    /// Returns null when no name was given and the device is not a Device.
    /// </summary>
    public override string DisplayName => _displayName ?? (_h2 as Device)?.DisplayName;

    public override IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons()
    {
      // New button instances are built on every call, and the GleanButton constructor subscribes
      // to device events, so each call adds subscriptions that last until that button is disposed.
      return new List<IconButtonViewModel> { new TareButton(_h2, _loggerFactory), new GleanButton(_h2, _loggerFactory) };
    }

    public override IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews()
    {
      List<IDiagnosticViewProvider> views = new()
      {
        // Add Actuator Diagnostics View
        new ActuatorDiagnosticsViewProvider(
          _h2,
          _h2.Actuators.Cast<ActuatorCommands>().Where(a => a.IsConnected),
          ViewFactory,
          ViewModelLocator,
          _loggerFactory)
      };

      if (ReservedApplicationSettings.GetDeveloperModeEnabled(_applicationSettingsProvider))
      {
        // The debug stream reads Tpdo4 from DspModule, which is reached only through the concrete
        // H2GrainGage type.
        if (_h2 is H2GrainGage h2gg)
        {
          views.Add(
            new DebugStreamingDiagnosticViewProvider(
              h2gg.DspModule.Tpdo4,
              ViewFactory,
              ViewModelLocator,
              _loggerFactory));
        }
      }

      return views;
    }

    public override IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews()
    {
      Dictionary<string, IList<DiagnosticViewProvider>> groupedViews = new();

      // Create the collection that supplements the legacy checklist view
      foreach (CategorizedPropertyContainer<IDeviceDiagnostic> cat in Diagnostics)
      {
        List<DiagnosticViewProvider> views = new();
        // See if there is a matching connected actuator
        IList<IActuator> actuators = _h2.Actuators.Where(actuator => actuator.Categories.Contains(cat.CategoryName)).ToList();
        if (actuators.Count > 0)
        {
          ActuatorDiagnosticsViewProvider actuatorViewProvider = new(_h2, actuators, ViewFactory, ViewModelLocator, _loggerFactory);
          views.Add(actuatorViewProvider);
        }

        // If we have at least one view, add it to the returned value
        if (views.Count > 0)
        {
          // Dictionary.Add throws ArgumentException if two categories in Diagnostics share a name.
          groupedViews.Add(cat.CategoryName, views);
        }
      }

      return groupedViews;
    }

    /// <summary>
    /// Toggles glean mode on the gauge; its label reads CloseAll while glean mode is active and
    /// OpenAll otherwise.
    /// </summary>
    internal class GleanButton : IconButtonViewModel
    {
      private readonly IHMGrainGage _gg;

      public GleanButton(IHMGrainGage grainGage, ILoggerFactory logger)
          : base(logger)
      {
        _gg = grainGage;
        // These handlers keep the label and command state in step when glean mode changes from
        // elsewhere; Dispose removes them.
        _gg.GleanStarted += OnGleanStarted;
        _gg.GleanStopped += OnGleanStopped;
        UpdateDisplayName();
      }

      protected override bool CanClick() => CanChangeGleanState();

      protected override Task OnClick() => ChangeGleanState();

      protected override void Dispose(bool disposing)
      {
        base.Dispose(disposing);
        _gg.GleanStarted -= OnGleanStarted;
        _gg.GleanStopped -= OnGleanStopped;
      }
      bool CanChangeGleanState() => !IsBusy;
      async Task ChangeGleanState()
      {
        try
        {
          IsBusy = true;
          if (!_gg.IsGleanModeActive)
          {
            try
            {
              // Task.Run moves the device call off the caller's thread, so the UI thread is not
              // blocked while glean mode is entered.
              await Task.Run(() => _gg.EnterGlean());
            }
            catch (Exception ex)
            {
              // The error is shown and swallowed, so the finally block still runs and resets the
              // button.
              await ToastNotification.ShowError(ex.Message, Alta.Properties.Resource.Failed_to_enter_glean_mode);
            }
          }
          else
          {
            try
            {
              await Task.Run(() => _gg.ExitGlean());
            }
            catch (Exception ex)
            {
              await ToastNotification.ShowError(ex.Message, Alta.Properties.Resource.Failed_to_exit_glean_mode);
            }
          }
        }
        finally
        {
          // The label is read back from the device instead of assumed from the attempt, so a
          // failed toggle leaves it correct. IsBusy is cleared last.
          UpdateDisplayName();
          InvalidateCommand();
          IsBusy = false;
        }
      }
      void UpdateDisplayName() => DisplayName = _gg.IsGleanModeActive ? Resource.CloseAll : Resource.OpenAll;
      private void OnGleanStarted(object sender, EventArgs e)
      {
        UpdateDisplayName();
        InvalidateCommand();
      }

      private void OnGleanStopped(object sender, EventArgs e)
      {
        UpdateDisplayName();
        InvalidateCommand();
      }
    }

    internal partial class TareButton : IconButtonViewModel
    {
      private readonly IH2GrainGage _gg;

      public TareButton(IH2GrainGage h2, ILoggerFactory loggerFactory)
          : base(loggerFactory)
      {
        _gg = h2;
        DisplayName = Resource.Tare;
      }

      protected override bool CanClick() => CanPerformTare();

      protected override Task OnClick() => PerformTare();

      private bool CanPerformTare() => !IsBusy;

      /// <summary>
      /// Tares this gauge and every attached VCG device together; a failure is reported as a toast.
      /// </summary>
      private async Task PerformTare()
      {
        try
        {
          IsBusy = true;
          // Called right after IsBusy is set, so the button is disabled for the whole tare.
          InvalidateCommand();
          // All tares run at once. WhenAll waits for every one of them, and await rethrows the
          // first fault, so the toast shows only that message.
          await Task.WhenAll(GetAllConnectedGrainGages().Select(g => g.Tare()));
        }
        catch (Exception ex)
        {
          await ToastNotification.ShowError(ex.Message, Resource.Tare);
        }
        finally
        {
          InvalidateCommand();
          IsBusy = false;
        }
      }

      private List<IVCGDevice> GetAllConnectedGrainGages()
      {
        // This gauge comes first, then any attached devices that implement IVCGDevice; other
        // attached devices are skipped.
        List<IVCGDevice> devices = new() { _gg };
        devices.AddRange(_gg.AttachedDevices.OfType<IVCGDevice>());
        return devices;
      }
    }
  }
}
