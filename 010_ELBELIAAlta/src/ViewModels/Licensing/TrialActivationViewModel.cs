using ELBELIA.Alta.Domain.Security;
using ELBELIA.Alta.Domain.Security.Resources;
using ELBELIA.Alta.Domain.WebApi;
using System.ComponentModel.DataAnnotations;
using DorneBex.Core;
using DorneBex.Licensing;
using DorneBex.Licensing.Extensions;
using DorneBex.Licensing.Model;
using ELBELIA.Alta.Domain;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Commands;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WpfApps.Mvvm.Features.ErrorDisplay;
using SecurityMessages = ELBELIA.Alta.Messaging.Security.SecurityMessages;
using System.Text.Json;
using ELBELIA.Alta.Domain.Workflow.ParticipatingSetup;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.ViewModels.Licensing
{
    /// <summary>
    /// The trial activation screen; it currently adds nothing to ScreenViewModel and relies on base
    /// behaviour.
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
