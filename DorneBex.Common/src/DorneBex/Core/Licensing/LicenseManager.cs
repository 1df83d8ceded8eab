using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using DorneBex.Core.Properties;
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Licensing;

/// <summary>
/// Manages licensing of the application through a license service and a locally stored license.
/// </summary>
public partial class LicenseManager<T> : ILicenseManager<T>
    where T : class, ILicense, new()
{
    /// <summary>
    /// Attribute key that marks a licence created by offline activation; IsOfflineActivation tests
    /// for it.
    /// </summary>
    protected const string OfflineAttributeName = "offline";

    private bool _isLoaded;

    public LicenseManager(ILicenseService licenseService, ILocalLicenseProvider<T> localLicenseProvider, IRegistrationProvider registrationProvider, ILogger<LicenseManager<T>> logger)
    {
        LicenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        LocalLicenseProvider = localLicenseProvider ?? throw new ArgumentNullException(nameof(localLicenseProvider));
        RegistrationProvider = registrationProvider ?? throw new ArgumentNullException(nameof(registrationProvider));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected ILogger Logger { get; }

    /// <summary>
    /// Gets the <see cref="IRegistrationProvider" />.
    /// </summary>
    public IRegistrationProvider RegistrationProvider { get; protected set; }

    public event EventHandler LicenseLoaded;

    /// <summary>
    /// Gets a value indicating whether the <see cref="License" /> has expired.
    /// </summary>
    public virtual bool IsExpired => ((ILicense)License)?.ExpirationDate < DateTime.Now.Date;

    /// <summary>
    /// Gets the <see cref="ILicenseService" />.
    /// </summary>
    protected ILicenseService LicenseService { get; set; }

    /// <summary>
    /// Gets the provider of the locally stored license.
    /// </summary>
    public ILocalLicenseProvider<T> LocalLicenseProvider { get; }

    /// <summary>
    /// Gets a value indicating whether the <see cref="License" /> is valid.
    /// </summary>
    public bool IsValid { get; protected set; }

    /// <summary>
    /// Gets a value indicating whether the license key has had its registration number assigned to it.
    /// </summary>
    public bool IsRegistered { get; protected set; }

    /// <summary>
    /// Gets the registration number whose key will be activated / revalidated.
    /// </summary>
    public string RegistrationNumber => RegistrationProvider.GetRegistrationNumber();

    /// <summary>
    /// Gets a value indicating whether the license was activated offline.
    /// </summary>
    public bool IsOfflineActivation => License.Attributes?.ContainsKey(OfflineAttributeName) ?? false;

    /// <summary>
    /// Gets a bool which indicates whether the license was attempted to be loaded since last <see cref="Activate(string,string)" />,
    /// regardless of whether it is valid or not <see cref="IsValid" />.
    /// </summary>
    public bool IsLoaded
    {
        get => _isLoaded;
        protected set
        {
            // LicenseLoaded fires only on a false-to-true change, so repeated loads raise it once
            // until IsLoaded is reset.
            var changed = _isLoaded != value;
            _isLoaded = value;
            if (changed && value)
            {
                LicenseLoaded?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Gets the ILicense.
    /// </summary>
    public T License { get; protected set; }

    /// <summary>
    /// Gets any license errors.
    /// </summary>
    public Dictionary<string, string> Errors => License.Errors;

    /// <summary>
    /// Gets the license attributes of the license.
    /// </summary>
    /// <returns>The license attributes on the license.</returns>
    public LicenseAttribute[] GetAttributes()
    {
        // An invalid or missing licence reports no attributes even if they are stored.
        if (License is null || !IsValid)
        {
            return Array.Empty<LicenseAttribute>();
        }

        return License.Attributes?.Values.ToArray() ?? Array.Empty<LicenseAttribute>();
    }

    public bool HasAttribute(string attributeName)
    {
        if (License is null || !IsValid)
        {
            return false;
        }

        return License.Attributes?.ContainsKey(attributeName) ?? false;
    }

    public LicenseAttribute GetAttribute(string attributeName)
    {
        if (!HasAttribute(attributeName))
        {
            return null;
        }

        return License.Attributes[attributeName];
    }

    /// <summary>
    /// Activates the license using the given activation code
    /// </summary>
    /// <param name="softwareKey">The full activation key including hyphens.</param>
    /// <param name="deactivateRegNum">Value to deactivate any other machines that are activated, or defer to throwing exception if they are already activated.</param>
    /// <returns>The updated ILicense on success.</returns>
    public async Task<T> Activate(string softwareKey, string deactivateRegNum = null)
    {
        try
        {
            // The new licence replaces the current one before the request, so on failure License
            // holds this unactivated key rather than the previous licence.
            License = new T
            {
                RegistrationNumber = RegistrationNumber,
                SoftwareKey = softwareKey,
            };

            License = await LicenseService.Activate(License, deactivateRegNum);
            // Saved locally only after the server accepts the activation.
            LocalLicenseProvider.SaveLicense(License);
            IsValid = true;
            IsRegistered = License.Registered;
            return License;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            throw;
        }
        finally
        {
            // Set on success and failure alike, so IsLoaded means an attempt was made, not that
            // the licence is valid.
            IsLoaded = true;
        }
    }

    /// <summary>
    /// Validates the current license key in <see cref="ILocalLicenseProvider" />.
    /// </summary>
    /// <returns>The updated and valid ILicense on success.</returns>
    public async Task<T> Validate()
    {
        try
        {
            License = LocalLicenseProvider.Load(RegistrationNumber, RegistrationProvider.GetRegistrationNumberEncryptionKey());
            if (License is null)
            {
                // A missing local licence is reported with the same exception type the server path
                // uses.
                throw new LicenseServiceException(LicenseServiceException.StatusCodes.NotActivated, "No local license was found");
            }

            // Validation sends the plain registration number alongside the stored licence.
            License.UnencryptedRegistrationNumber = RegistrationNumber;
            License = await LicenseService.Validate(License);
            IsValid = true;
            IsRegistered = License.Registered;
            return License;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            throw;
        }
        finally
        {
            IsLoaded = true;
        }
    }

    /// <summary>
    /// Deactivates the license, deleting it from the license database and freeing up an activation.
    /// </summary>
    /// <param name="softwareKey"></param>
    /// <returns>The updated ILicense on success.</returns>
    public Task<T> Deactivate(string softwareKey = null)
    {
        // A null key keeps the current one; a different non-null key replaces it before
        // deactivating.
        if ((License.SoftwareKey != softwareKey) && (softwareKey != null))
        {
            License.SoftwareKey = softwareKey;
        }

        // Throws a NullReferenceException if no licence has been loaded or activated yet.
        if (License.RegistrationNumber == null)
        {
            EnforceRegistrationNumber(License);
        }

        return LicenseService.Deactivate(License);
    }

    public void ActivateOffline(string softwareKey, string unlockCode)
    {
        // Starts a new offline licence unless one with both a key and an unlock code exists;
        // otherwise only the unlock code is replaced and the existing key is kept.
        if (License is null || string.IsNullOrWhiteSpace(License.SoftwareKey) || string.IsNullOrWhiteSpace(License.UnlockCode))
        {
            License = CreateNewLicense(softwareKey, unlockCode);
            // Replaces the whole attribute set with the single offline marker.
            SetOfflineAttribute();
        }
        else
        {
            License.UnlockCode = unlockCode;
        }

        if (!RegistrationProvider.IsUnlockCodeValid(License))
        {
            // IsLoaded is set before throwing so listeners still learn an attempt happened.
            IsValid = false;
            IsLoaded = true;
            throw new InvalidOperationException("Unlock code is invalid. Cannot activate.");
        }

        LocalLicenseProvider.SaveLicense(License);
        IsValid = true;
        IsRegistered = License.Registered;
        IsLoaded = true;
    }

    /// <summary>
    /// Registers the given licensee in the license service database.
    /// </summary>
    /// <param name="info">
    /// The information used to register the licensee.
    /// </param>
    /// <returns>
    /// The licensee that was registered.
    /// </returns>
    public async Task<TReg> Register<TReg>(TReg info)
        where TReg : RegistrationData
    {
        if (info is null)
        {
            throw new ArgumentNullException(nameof(info));
        }

        info = await LicenseService.Register(info);
        // The local flag is only raised, never cleared, by a registration response; License must
        // be non-null here.
        if (info.IsRegistered)
        {
            IsRegistered = License.Registered = info.IsRegistered;
        }

        return info;
    }

    public void SetOfflineAttribute()
    {
        var offlineAttribute = new LicenseAttribute
        {
            Active = true,
            Description = CommonResources.License_ActivatedOffline,
            ExpirationDate = null,
        };

        License.Attributes = new Dictionary<string, LicenseAttribute>
        {
            { OfflineAttributeName, offlineAttribute },
        };
    }

    protected virtual T CreateNewLicense(string softwareKey = null, string unlockCode = null)
    {
        var license = new T
        {
            RegistrationNumber = RegistrationNumber,
            SoftwareKey = softwareKey,
            UnlockCode = unlockCode,
        };
        return license;
    }
}
