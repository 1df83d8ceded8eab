/*
 * Wraps one device moisture point as two observable values; MoisturePoint builds a new device
 * point from the current values on every read, so edits reach the device type only through it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

public sealed partial class MoisturePointViewModel : ViewModelBase
{
   [ObservableProperty]
   private double _moisture;

   [ObservableProperty]
   private double _voltage;

   public MoisturePointViewModel(Devices.MoisturePoint point)
   {
      Moisture = point.Moisture;
      Voltage = point.Voltage;
   }

   public MoisturePointViewModel(double moisture, double volts)
   {
      Moisture = moisture;
      Voltage = volts;
   }

   public Devices.MoisturePoint MoisturePoint => new(Moisture, Voltage);
}
