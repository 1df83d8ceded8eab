using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Properties;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta.ViewModels.Licensing
{
    public partial class LicenseAssignmentOption : ViewModelBase
    {
        /// <summary>
        /// Setting this true pushes the assignment up to the parent as its selected license;
        /// setting it false leaves the parent's selection untouched.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Every listed display property reads from the assignment, so replacing it must raise
        /// change notifications for all of them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PluginNames))]
        [NotifyPropertyChangedFor(nameof(NullableExpirationDate))]
        [NotifyPropertyChangedFor(nameof(SubscriptionExpired))]
        [NotifyPropertyChangedFor(nameof(ExpirationDateTitle))]
        [NotifyPropertyChangedFor(nameof(LocalizedExpirationDate))]
        [NotifyPropertyChangedFor(nameof(IsActiveLicense))]
        [NotifyPropertyChangedFor(nameof(IsPerpetual))]
        private LicenseAssignment _licenseAssignment;

        [ObservableProperty]
        private SelectLicenseViewModel _viewModel;

        public LicenseAssignmentOption(SelectLicenseViewModel viewModel, LicenseAssignment licenseAssignment)
        {
            // Set before the assignment, because IsActiveLicense reads ViewModel and is notified
            // when LicenseAssignment changes.
            ViewModel = viewModel;
            LicenseAssignment = licenseAssignment;
        }

        /// <summary>
        /// For use in the UI, localized and based on subscription expiration.
        /// </summary>
        public string ExpirationDateTitle => SubscriptionExpired ? Resource.SelectLicense_Expired : Resource.SelectLicense_Expires;

        /// <summary>
        /// For use in the UI, localized based on subscription expiration.
        /// </summary>
        public string LocalizedExpirationDate => NullableExpirationDate?.ToLocalTime().ToString("g") ?? string.Empty;

        /// <summary>
        /// For use in the UI.
        /// </summary>
        public bool SubscriptionExpired
        {
            get
            {
                DateTime? expirationDate = NullableExpirationDate;
                DateTime now = DateTime.UtcNow;
                // A missing expiration date never counts as expired; the comparison is made in UTC
                // against the stored date.
                return expirationDate.HasValue && expirationDate < now;
            }
        }

        /// <summary>
        /// The cast throws if the assignment is not a LicenseAssignmentDetailsDto; only a null
        /// assignment yields null here.
        /// </summary>
        public DateTime? NullableExpirationDate => ((LicenseAssignmentDetailsDto)LicenseAssignment)?.ExpirationDate;

        // For use on the UI driven off the available collection when plugin
        // terms are added to the license model.
        public List<string> PluginNames => LicenseAssignment.AddOnTypeNames.ToList() ?? new();

        // We only bother checking against the Initial user license so we know
        //which to show as active when directed to the SelectLicenseViewModel
        //directly rather than from regular app startup.
        public bool IsActiveLicense => LicenseAssignment.LicenseAssignmentId == ViewModel.ActiveLicense?.LicenseAssignmentId;

        /// <summary>
        /// The subscription will be a perpetual license.
        /// </summary>
        public bool IsPerpetual => ((LicenseAssignmentDetailsDto)LicenseAssignment).State == SubscriptionState.Subscribed;

        /// <summary>
        /// Deselection is ignored, so the parent keeps the last license the user picked.
        /// </summary>
        partial void OnIsSelectedChanged(bool value)
        {
            if (value)
            {
                ViewModel.SelectedLicense = LicenseAssignment;
            }
        }
    }
}
