/*
 * Edits one action of a conditional-action designer: it turns the chosen action type into lists of
 * choices and default values, and turns the selection back into a ConditionalAction. Setting
 * ActionType calls InvalidateActionType to refill the lists and defaults, then Invalidate to
 * update the parent's error list and the headers. Every change to PrimaryValue also runs
 * Invalidate. The edit constructor first runs the plain constructor, which selects Actuate, and
 * then restores the stored values. The parent's Attachment supplies the actuators and script
 * names, and the parent keeps the errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.ViewModels;
using ELBELIA.ConditionalActionPlugin.Properties;
using ELBELIA.Devices.Actuators;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ConditionalActionPlugin.ViewModels
{
  public partial class
    ActionViewModel : ViewModelBase
  {

    #region Ctor

    /// <summary>
    /// Delay and Cycle both use this list. GetDelayTimes returns this same instance, so it becomes
    /// AvailablePrimaryValues for both types.
    /// </summary>
    private readonly IList<object> _delayTimes;
    /// <summary>
    /// Set only by the edit constructor, after its type assignment. It stops later Actuate
    /// refreshes from replacing the restored actuator with the first one in the list.
    /// </summary>
    private readonly bool _isEdit;

    private readonly ILoggerFactory _loggerFactory;
    private readonly ConditionalActionDesignerViewModel _parent;
    /// <summary>
    /// Starts as null, so the constructor's first assignment of Actuate counts as a change and
    /// fills the lists.
    /// </summary>
    private ConditionalActionType? _actionType;
    private object _additionalValue1;
    /// <summary>
    /// Holds the exact formatted not-found message that was added, so Invalidate can remove that
    /// same text from the parent.
    /// </summary>
    private string _actuatorNotFoundError;

    public ActionViewModel(ConditionalActionDesignerViewModel parent, ILoggerFactory loggerFactory) :
      base(loggerFactory)
    {
      _parent = parent ?? throw new ArgumentNullException(nameof(parent));
      _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

      ActionTypes = Enum.GetValues<ConditionalActionType>().ToList();

      _delayTimes = new List<object> { 100, 500, 1000, 5000 };

      var settings = parent.AppServices.GetRequiredService<IApplicationSettingsProvider>();

      // Cycle is offered only in developer mode, and only then is "Random" added to the delays.
      // Because the list mixes ints and a string, its items are typed object.
      if (!settings.GetDeveloperModeEnabled())
        ActionTypes.Remove(ConditionalActionType.Cycle);
      else
        _delayTimes.Add("Random");

      // RunScript is never offered as a choice, but the edit constructor, GetAction and Invalidate
      // still handle it.
      ActionTypes.Remove(ConditionalActionType.RunScript);

      ActionType = ConditionalActionType.Actuate;
    }

    /// <summary>
    ///   Ctor for edit action.
    /// </summary>
    public ActionViewModel(ConditionalActionDesignerViewModel parent, ConditionalAction action,
                           ILoggerFactory loggerFactory) : this(parent, loggerFactory)
    {
      ActionType = action.Type;
      _isEdit = true;

      switch (action.Type)
      {
        case ConditionalActionType.RunScript:
          PrimaryValue = action.PrimaryValue;
          break;
        case ConditionalActionType.Actuate:
          SetPrimaryFromActuatorAction(action.PrimaryValue, action.AdditionalValue1);
          // For Actuate, GetAction stores the index of the actuation type, for example "1" for
          // Close. Display text is tried first, then the value is read as an index. A non-numeric
          // value makes Convert.ToInt32 throw, and an index outside 0–2 throws from the list
          // indexer.
          if (!string.IsNullOrEmpty(action.SecondaryValue))
          {
            if (AvailableSecondaryValues.Contains(action.SecondaryValue))
            {
              SecondaryValue = action.SecondaryValue;
              break;
            }

            var availableIndex = Convert.ToInt32(action.SecondaryValue);
            SecondaryValue = GetAvailableActuationTypes()[availableIndex];
          }

          break;
        case ConditionalActionType.Delay:
        case ConditionalActionType.Cycle:
          // A stored "500" parses to 500, and delayTime.Equals matches the boxed 500 in the list.
          // "Random" fails to parse and leaves 0, but matches as a string. If nothing matches,
          // PrimaryValue becomes null.
          int.TryParse(action.PrimaryValue, out var delayTime);
          PrimaryValue = AvailablePrimaryValues.FirstOrDefault(item =>
            item.Equals(action.PrimaryValue) || delayTime.Equals(item));
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    #endregion

    #region Properties

    public ConditionalActionType ActionType
    {
      // Reading the type before any assignment fixes it as Actuate without raising a change.
      get => _actionType ??= ConditionalActionType.Actuate;
      set
      {
        if (SetProperty(ref _actionType, value))
        {
          InvalidateActionType();
          Invalidate();
        }
      }
    }

    public IList<ConditionalActionType> ActionTypes { get; }

    [ObservableProperty]
    private IList<object> _availablePrimaryValues;

    [ObservableProperty]
    private IList<object> _availableSecondaryValues;

    [ObservableProperty]
    private bool _isSecondaryValueVisible;

    [ObservableProperty]
    private object _primaryValue;

    [ObservableProperty]
    private string _primaryValueHeader;

    [ObservableProperty]
    private object _secondaryValue;

    [ObservableProperty]
    private string _secondaryValueHeader;

    #endregion

    #region Methods

    public ConditionalAction GetAction()
    {
      // Convert.ToString turns a null value into an empty string. A Delay of 500 is stored as
      // "500".
      if (ActionType != ConditionalActionType.Actuate)
      {
        return new ConditionalAction
        {
          PrimaryValue = Convert.ToString(PrimaryValue),
          SecondaryValue = Convert.ToString(SecondaryValue),
          Type = ActionType
        };
      }

      // If the actuator is not an IGateActuator, AdditionalValue1 is null. An actuation type not
      // found in the list is stored as "-1".
      return new ConditionalAction
      {
        PrimaryValue = GetActuatorName(PrimaryValue as IActuator),
        SecondaryValue = GetActuationType(SecondaryValue as string),
        AdditionalValue1 = GetActuatorNumber(PrimaryValue as IGateActuator),
        Type = ActionType
      };
    }

    /// <summary>
    /// Errors are added and removed by their message text on the parent, so each call first clears
    /// the messages it may have raised and then adds back only those that still apply.
    /// </summary>
    public void Invalidate()
    {
      _parent.RemoveError(Resources.MissingScriptsErrorMessage);

      if (ActionType == ConditionalActionType.Actuate)
      {
        if (PrimaryValue != null)
        {
          // With no recorded not-found message, the unformatted format string is removed instead.
          _parent.RemoveError(_actuatorNotFoundError ?? Resources.FailedToFindMatchingActuatorFormat);
          _parent.RemoveError(Resources.ActuatorMustBeAssignedError);
        }
        else
          _parent.AddError(Resources.ActuatorMustBeAssignedError);
      }
      else
        _parent.RemoveError(Resources.ActuatorMustBeAssignedError);

      // A RunScript action with no script names, or with no attachment, reports the
      // missing-scripts error.
      if (ActionType == ConditionalActionType.RunScript)
        if (AvailablePrimaryValues == null || AvailablePrimaryValues.Count == 0)
          _parent.AddError(Resources.MissingScriptsErrorMessage);

      (
        PrimaryValueHeader,
        SecondaryValueHeader) = ActionType switch
      {
        ConditionalActionType.RunScript => (ELBELIA.ConditionalActionPlugin.Properties.Resources.Script_Name,
                                                                SecondaryValueHeader),
        ConditionalActionType.Actuate => (Resources.Actuator,
                                        Resources.Actuation_Type),
        ConditionalActionType.Delay => (Resources.Time__ms_, SecondaryValueHeader),
        ConditionalActionType.Cycle => (Alta.Properties.Resource.ActionViewModel_Invalidate_Delay_Cycle__ms_,
                                    SecondaryValueHeader),
        _ => (null, null)
      };

      // Reloads the lists if they were never loaded, for example when the attachment was not yet
      // available.
      if (AvailablePrimaryValues == null)
        InvalidateActionType();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveAction))]
    private void RemoveAction()
    {
      _parent.Actions.Remove(this);
    }

    private bool CanRemoveAction()
    {
      // At least one action must remain. A null parent gives false, because a null count compared
      // with 1 is false.
      return _parent?.Actions.Count > 1;
    }

    private string GetActuationType(string displayName)
    {
      return GetAvailableActuationTypes().IndexOf(displayName).ToString();
    }

    private string GetActuatorName(IActuator actuator)
    {
      return actuator?.Name;
    }

    private string GetActuatorNumber(IGateActuator gateActuator)
    {
      // Formatted with the invariant culture so that int.TryParse in SetPrimaryFromActuatorAction
      // reads it back unchanged.
      return gateActuator?.AbsoluteActuatorNumber.ToString(NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// The order of this list sets the stored indices: Open 0, Close 1, Cycle 2. A new list is
    /// built on each call.
    /// </summary>
    private IList<object> GetAvailableActuationTypes()
    {
      return new List<object> { Resources.Open, Resources.Close, Resources.Cycle };
    }

    private IList<object> GetAvailableActuators()
    {
      var attachment = _parent.Attachment;
      // Returns null when the parent has no attachment, and the callers test for that.
      return attachment?.GetAvailableActuators().Cast<object>().ToList();
    }

    private IList<object> GetAvailableScriptNames()
    {
      var attachment = _parent.Attachment;
      var baseList = attachment?.GetAvailableScriptNames();
      return baseList?.Cast<object>().ToList();
    }

    private IList<object> GetDelayTimes()
    {
      return _delayTimes;
    }

    private void InvalidateActionType()
    {
      switch (_actionType)
      {
        case ConditionalActionType.RunScript:
          IsSecondaryValueVisible = false;
          AvailablePrimaryValues = GetAvailableScriptNames();
          if (AvailablePrimaryValues != null)
            PrimaryValue = AvailablePrimaryValues.FirstOrDefault();
          break;
        case ConditionalActionType.Actuate:
          IsSecondaryValueVisible = true;
          AvailablePrimaryValues = GetAvailableActuators();
          // Later edits keep the actuator that was restored. The actuation type is still reset to
          // Open on each refresh.
          if (AvailablePrimaryValues != null && !_isEdit)
            PrimaryValue = AvailablePrimaryValues.FirstOrDefault();
          AvailableSecondaryValues = GetAvailableActuationTypes();
          if (AvailableSecondaryValues != null)
            SecondaryValue = AvailableSecondaryValues.FirstOrDefault();
          break;
        case ConditionalActionType.Delay:
          IsSecondaryValueVisible = false;
          AvailablePrimaryValues = GetDelayTimes();
          // Delay and Cycle always default to the first delay, 100.
          PrimaryValue = AvailablePrimaryValues.FirstOrDefault();
          break;
        case ConditionalActionType.Cycle:
          IsSecondaryValueVisible = false;
          AvailablePrimaryValues = GetDelayTimes();
          PrimaryValue = AvailablePrimaryValues.FirstOrDefault();
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Generated hook for the observable PrimaryValue. It keeps the errors and headers current
    /// after every selection.
    /// </summary>
    partial void OnPrimaryValueChanged(object value)
    {
      Invalidate();
    }

    private void SetPrimaryFromActuatorAction(string primaryValue, string additionalValue1)
    {
      if (_parent.Attachment == null)
        return;

      // If the stored number does not parse, extendedActuatorNumber stays 0, and 0 is passed to
      // the lookup.
      if (int.TryParse(additionalValue1, out var extendedActuatorNumber))
        _additionalValue1 = extendedActuatorNumber;

      var indexedActuator = _parent.Attachment.FindMatchingActuator(primaryValue, extendedActuatorNumber);
      if (indexedActuator != null)
      {
        var findMatch = false;

        // Matches by name among the listed gate actuators. If several share the name, the last one
        // is kept.
        foreach (var gateActuator in AvailablePrimaryValues.OfType<IGateActuator>())
        {

          if (gateActuator.Name == indexedActuator.Name)
          {
            findMatch = true;
            PrimaryValue = gateActuator;
          }
        }

        // With no attached parent, an actuator that was found but is not listed is added to the
        // choices so that it can be selected.
        if (!findMatch && _parent.Attachment.AttachedParent == null)
        {
          AvailablePrimaryValues.Add(indexedActuator);
          PrimaryValue = indexedActuator;
        }
        else if (!findMatch)
        {
          // The not-found message is both added and remembered, so Invalidate removes it once an
          // actuator is chosen.
          _parent.AddError(_actuatorNotFoundError = string.Format(Resources.FailedToFindMatchingActuatorFormat, primaryValue));
          PrimaryValue = null;
        }
      }
      else
      {
        _parent.AddError(_actuatorNotFoundError = string.Format(Resources.FailedToFindMatchingActuatorFormat, primaryValue));
        PrimaryValue = null;
      }
    }

    #endregion

  }
}
