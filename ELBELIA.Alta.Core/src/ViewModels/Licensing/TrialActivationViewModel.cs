/*
 * Screen view model for TrialActivationMessage that adds no state or behavior beyond what
 * ScreenViewModel provides.
 */
using System.ComponentModel.DataAnnotations;
using DorneBex.Core;
using DorneBex.Licensing;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using System.Text.Json;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.ViewModels.Licensing
{
    /// <summary>
    /// TrialActivationMessage forwards route query values and lifecycle calls to this class's
    /// inherited handlers.
    /// </summary>
    public class TrialActivationViewModel : ScreenViewModel<TrialActivationMessage>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TrialActivationViewModel()
        {
        }
    }
}
