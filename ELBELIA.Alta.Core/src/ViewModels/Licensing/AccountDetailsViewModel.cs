/*
 * Backs an account details screen that shows the active user account, the other signed-in accounts
 * and the license selected on the account manager's primary license manager. SetUserAccounts is
 * the single refresh path: it loads the accounts, then on the dispatcher refills OtherAccounts and
 * assigns ActiveAccount and SelectedLicense, whose generated setters raise notifications for the
 * computed properties. The sign-out, add, switch and license commands refresh through it once
 * their work is done. Between OnAppeared and OnDisappeared the view model also listens for
 * selected-license changes and refreshes again on each one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.ViewModels.Licensing;

[Injectable(InjectAs.Transient)]
public partial class AccountDetailsViewModel : ScreenViewModel<AccountDetailsMessage>
{
    private readonly IAsyncDispatcher _dispatcher;
    private readonly IAccountManager _accountManager;

    public AccountDetailsViewModel(
        IAccountManager accountManager,
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _dispatcher = dispatcher.ThrowIfNull(nameof(dispatcher));
        _accountManager = accountManager.ThrowIfNull(nameof(accountManager));
        // The collection is created once and never replaced; SetUserAccounts clears and refills it
        // so bindings to it stay attached.
        OtherAccounts = new ObservableCollection<UserAccount>();
    }

    #region Properties

    //Account Details Section Properties

    public string ExpirationDateTitle => SubscriptionExpired
        ? Resource.SelectLicense_Expired
        : Resource.SelectLicense_Expires;

    /// <summary>
    /// "g" gives the short date and short time in the current culture after conversion to local
    /// time, and an empty string when there is no date.
    /// </summary>
    public string LocalizedExpirationDate => NullableExpirationDate?.ToLocalTime().ToString("g") ?? string.Empty;
    public LicenseAssignmentStatus SubscriptionState => SubscriptionExpired ? LicenseAssignmentStatus.Expired : LicenseAssignmentStatus.Valid;
    public List<string> PluginNames => SelectedLicense?.AddOnTypeNames.ToList() ?? new List<string>();
    /// <summary>
    /// With no selected license the count is a lifted null, and null &gt; 0 is false.
    /// </summary>
    public bool HasPlugins => SelectedLicense?.AddOnTypeNames.Count > 0;
    /// <summary>
    /// This is a lifted comparison, so a null expiration date gives false and a license without a
    /// date counts as not expired.
    /// </summary>
    public bool SubscriptionExpired => NullableExpirationDate < DateTime.UtcNow;
    /// <summary>
    /// The token's subscription date wins; the license's own ExpirationDate is used only when the
    /// token or its date is null.
    /// </summary>
    public DateTime? NullableExpirationDate => SelectedLicense?.LicenseToken?.SubscriptionExpirationDate ?? SelectedLicense?.ExpirationDate;
    public bool ActiveAccountHasSelectedLicense => SelectedLicense != null;

    /// <summary>
    /// The dependent properties are computed on every get, so setting SelectedLicense must raise
    /// their notifications or bound views keep stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpirationDateTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedExpirationDate))]
    [NotifyPropertyChangedFor(nameof(ExpirationDateTitle))]
    [NotifyPropertyChangedFor(nameof(SubscriptionState))]
    [NotifyPropertyChangedFor(nameof(PluginNames))]
    [NotifyPropertyChangedFor(nameof(HasPlugins))]
    [NotifyPropertyChangedFor(nameof(SubscriptionExpired))]
    [NotifyPropertyChangedFor(nameof(NullableExpirationDate))]
    [NotifyPropertyChangedFor(nameof(ActiveAccountHasSelectedLicense))]
    private LicenseAssignment? _selectedLicense;

    // User Accounts Section Properties

    public ObservableCollection<UserAccount> OtherAccounts { get; }

    public bool HasActiveAccount => ActiveAccount != null;

    /// <summary>
    /// Changes to OtherAccounts do not raise this; it is re-raised through ActiveAccount, which
    /// SetUserAccounts assigns after refilling the collection.
    /// </summary>
    public bool HasAnyAccount => HasActiveAccount || OtherAccounts.Any();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveAccount))]
    [NotifyPropertyChangedFor(nameof(HasAnyAccount))]
    private UserAccount? _activeAccount;

    #endregion


    /// <summary>
    /// Accounts are loaded before the base call, and the handler is attached last; OnDisappeared
    /// detaches it so a hidden screen stops refreshing.
    /// </summary>
    public override async Task OnAppeared(AccountDetailsMessage message)
    {
        await SetUserAccounts();
        await base.OnAppeared(message);

        _accountManager.PrimaryLicenseManager.SelectedLicenseChanged += OnAccountManagerSelectedLicenseChanged;
    }

    public override Task OnDisappeared(AccountDetailsMessage message)
    {
        _accountManager.PrimaryLicenseManager.SelectedLicenseChanged -= OnAccountManagerSelectedLicenseChanged;
        return base.OnDisappeared(message);
    }

    /// <summary>
    /// The event arguments are ignored; any selected-license change reloads all accounts and the
    /// license.
    /// </summary>
    private async void OnAccountManagerSelectedLicenseChanged(object sender, AsyncEventArgs e)
    {
        await SetUserAccounts().ConfigureAwait(false);
    }

    /// <summary>
    /// The outer progress message covers the whole confirmation. Cancel does nothing, while
    /// confirming runs signOutAction under its own progress message, hidden in finally. Failures
    /// caught here are logged and shown as an error toast.
    /// </summary>
    private async Task ShowSignOutConfirmation(UserAccount userAccount, Func<Task> signOutAction)
    {
        var msg = await ProgressMessage.ShowAsync(Resource.AccountDetailsViewModel_SignOutProgressText);
        try
        {
            var notification = BlockingUserNotification.ShowWarning(
                string.Format(Resource.AccountDetailsViewModel_SignOutConfirmationText,
                    userAccount.FullName, userAccount.Email),
                string.Format(Resource.AccountDetailsViewModel_SignOutConfirmationTitle, userAccount.FullName),
                NotificationAction.NoOp(Resource.Cancel_Button_Text),
                NotificationAction.ForAction(async () =>
                    {
                        var signOutMsg = await ProgressMessage.ShowAsync(Resource.AccountDetailsViewModel_SignOutProgressText);
                        try
                        {
                            await signOutAction();
                        }
                        finally
                        {
                            await signOutMsg.Hide();
                        }
                    },
                    Resource.AccountDetailsViewModel_SignOutConfirmationButtonText));

            // The outer try and finally stay open until awaiting the notification returns.
            await notification;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to logout");
            await ToastNotification.ShowError(Resource.AccountDetailsViewModel_SignOutFailedToastText);
        }
        finally
        {
            await msg.Hide();
        }
    }

    [RelayCommand]
    public async Task LogoutAccount(UserAccount userAccount)
    {
        // When offline the command returns early and leaves the accounts and license unchanged.
        var isOnline = await _accountManager.IsOnline("Cannot sign out of account when device is offline")
            .ConfigureAwait(false);

        if (!isOnline)
        {
            return;
        }

        // The confirmed action logs out the given account and then reloads the lists so it
        // disappears from them.
        await ShowSignOutConfirmation(userAccount, async () =>
        {
            await _accountManager.LogoutUserAsync(userAccount).ConfigureAwait(false);
            await SetUserAccounts().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task AccountSignOut()
    {
        var isOnline = await _accountManager.IsOnline("Cannot sign out of account when device is offline")
            .ConfigureAwait(false);

        if (!isOnline)
        {
            return;
        }

        // The account is taken from the account manager, not from this view model's ActiveAccount
        // property.
        await ShowSignOutConfirmation(_accountManager.ActiveAccount, async () =>
        {
            Logger.LogInformation("Logging out of current user account");
            var output = await _accountManager.LogoutActiveUserAsync().ConfigureAwait(false);
            await SetUserAccounts().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task AddAccount()
    {
        var msg = await ProgressMessage.ShowAsync(Resource.Authentication_SigningInText);

        try
        {
            Logger.LogInformation("Adding additional user account");

            // Signing in another account is followed by the license selection, even when a
            // licence is already chosen.
            if (await _accountManager.AuthenticateUserAsync())
            {
                await new SelectLicenseMessage().Show();
            }

            // The refresh also runs when authentication returns false.
            await SetUserAccounts().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to add additional user account");
            await ToastNotification.ShowError(Resource.AccountDetailsViewModel_AddAccountFailedToastText);
        }
        finally
        {
            await msg.Hide();
        }
    }

    /// <summary>
    /// Switches the active account and then reloads, so the former active account moves into
    /// OtherAccounts.
    /// </summary>
    public async Task SetOtherAccountAsActive(UserAccount userAccount)
    {
        var msg = await ProgressMessage.ShowAsync(Resource.AccountDetailsViewModel_SwitchingAccountsProgressText);

        await _accountManager.SetActiveUserAccountAsync(userAccount);
        await SetUserAccounts();

        await msg.TryHide();
    }

    [RelayCommand]
    private async Task SelectedLicenseButton()
    {
        var selectLicenseMessage = new SelectLicenseMessage();
        // The callback refreshes when the selection message is hidden; the refresh after Show
        // refreshes again once Show's task completes.
        selectLicenseMessage.AfterHidden(async(_) =>
        {
            await SetUserAccounts();
        });
        await selectLicenseMessage.Show();
        await SetUserAccounts().ConfigureAwait(false);
    }

    private async Task SetUserAccounts()
    {
        Logger.LogDebug("Updating selectable user accounts");

        // The accounts are fetched before the dispatcher call; only the updates to bound state run
        // through the dispatcher.
        var userAccounts = await _accountManager.GetUserAccountsAsync();

        await _dispatcher.Invoke(() =>
        {
            OtherAccounts.Clear();
            OtherAccounts.AddRange(userAccounts.Where(ua => !ua.IsActive));

            // SingleOrDefault gives null when no account is active and throws
            // InvalidOperationException when more than one is.
            ActiveAccount = userAccounts.SingleOrDefault(ua => ua.IsActive);
            // Assigning here raises the notifications for every license-derived property.
            SelectedLicense = _accountManager.PrimaryLicenseManager.SelectedLicense;

            return Task.CompletedTask;
        });

        Logger.LogDebug($"Updated active account: {ActiveAccount?.UserAccountId}");
    }

    /// <summary>
    /// Cancel only hides the screen's message through TryHide.
    /// </summary>
    [RelayCommand]
    private Task ExecuteCancel()
    => Message.TryHide();

}
