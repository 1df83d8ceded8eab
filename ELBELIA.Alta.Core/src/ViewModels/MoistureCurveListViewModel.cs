/*
 * Builds a selectable list of the moisture curves a device offers and broadcasts the chosen
 * curve's name through the weak-reference messenger under the "MoistureCurveResponse" token.
 * OnCreate must run first to fill Curves and preselect the device's active curve. Any change of
 * SelectedItem moves the IsActive flag from the old item to the new one and sends the new name
 * when it is not null. Disable clears the selection, which resets the old item's flag but sends
 * nothing.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Properties;
using DorneBex.Core;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class MoistureCurveListViewModel : ViewModelBase
{
   [ObservableProperty]
   private IReadOnlyList<Setup.MoistureCurveViewModel> _curves;

   [ObservableProperty]
   private string _errorMessage;

   [ObservableProperty]
   private string _firstBinding;

   [ObservableProperty]
   private ListSortDirection _mapSortDirection;

   [ObservableProperty]
   private Setup.MoistureCurveViewModel _selectedItem;

   [ObservableProperty]
   private string _toolboxHeader = Resource.MoistureCurveListViewModel__toolboxHeader_Moisture_Curve_List;

   /// <summary>
   /// Lists the curves the device offers, in its order, and selects its active curve; an active
   /// curve the list does not hold leaves nothing selected.
   /// </summary>
   public void OnCreate(ELBELIA.Devices.IMoistureCurveConfigurable moistureCurveConfigurable)
   {
      ArgumentNullException.ThrowIfNull(moistureCurveConfigurable);
      Curves = moistureCurveConfigurable.GetAvailableMoistureCurveNames()
         .Select(name => new Setup.MoistureCurveViewModel(moistureCurveConfigurable.GetCurve(name)))
         .ToList();
      // Assigning here runs the changing and changed hooks, so a matched active curve is flagged
      // active and its name is already sent during creation.
      SelectedItem = Curves.FirstOrDefault(c => c.Name == moistureCurveConfigurable.ActiveCurve?.Name);
   }

   public bool CanDisable()
   {
      return true;
   }

   public bool CanSelectCurve()
   {
      return SelectedItem is not null;
   }

   [RelayCommand(CanExecute = nameof(CanSelectCurve))]
   public void CurveSelected()
   {
      if (SelectedItem is not null)
      {
         // Re-sends the current name, because the changed hook only sends when the selection
         // actually changes; ErrorMessage is raised without a new value so bound views re-read it.
         WeakReferenceMessenger.Default.Send(new NotificationMessage<string>(SelectedItem.Name, "MoistureCurveResponse"));
         OnPropertyChanged(nameof(ErrorMessage));
      }
   }

   [RelayCommand(CanExecute = nameof(CanDisable))]
   public void Disable()
   {
      // Goes through the generated setter, so the old item's IsActive is cleared by
      // OnSelectedItemChanging.
      SelectedItem = null;
   }

   /// <summary>
   /// Runs before the field is updated, so at most one item in the list holds IsActive at a time.
   /// </summary>
   partial void OnSelectedItemChanging(Setup.MoistureCurveViewModel oldValue, Setup.MoistureCurveViewModel newValue)
   {
      // set IsActive flags
      if (oldValue is not null)
      {
         oldValue.IsActive = false;
      }

      if (newValue is not null)
      {
         newValue.IsActive = true;
      }
   }

   partial void OnSelectedItemChanged(Setup.MoistureCurveViewModel value)
   {
      if (value is not null)
      {
         WeakReferenceMessenger.Default.Send(new NotificationMessage<string>(value.Name, "MoistureCurveResponse"));
      }
   }
}
