/*
 * Keeps an ordered list of GNSS receiver types, probes a data provider with each in turn until
 * one's detection succeeds, and tracks the chosen receiver as Current. RegisterReceiver places
 * types at the front, or optionally at the end, and the list order is the order in which detection
 * tries them. DetectReceiverType enables the provider if needed, may reorder candidates by a hint,
 * resolves each type from the service provider, and records every DetectionResult under a
 * per-provider key for GetDetectionResults. UpdateCurrentReceiver swaps Current, moves the Error
 * subscription, disposes the previous receiver and raises CurrentGnssDeviceChanged, while
 * ReceiverError forwards errors from Current.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using global::Microsoft.Extensions.Logging;
using global::DorneBex.Core.IO;
using global::Microsoft.Extensions.DependencyInjection;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Ublox.Legacy;
using DorneBex.Core;

namespace DorneBex.Gis.Devices;

/// <summary>
/// As a singleton, one instance holds the registrations, detection results and Current for every
/// consumer of the container.
/// </summary>
[Injectable<IGnssReceiverHost>(InjectAs.Singleton)]
public sealed class GnssReceiverHost : IGnssReceiverHost, IAsyncDisposable
{
    readonly IServiceProvider _serviceProvider;
    readonly ILogger _logger;
    IGnssDataProvider _dataProvider;
    /// <summary>
    /// Keyed by the provider's ToString(), or its type name when that is null; each detection run
    /// clears and refills the list, and GetDetectionResults removes the entry.
    /// </summary>
    readonly Dictionary<string, IList<DetectionResult>> _lastDetectionResults = [];
    /// <summary>
    /// Index 0 is probed first.
    /// </summary>
    readonly List<GnssReceiverRegistration> _registeredReceivers = [];

    public GnssReceiverHost(IServiceProvider appServiceProvider, ILogger<GnssReceiverHost> logger)
    {
        _serviceProvider = appServiceProvider;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Registered during construction, so it is already in the list when callers register; any
        // later front registration is tried before it.
        RegisterReceiver<HemisphereReceiver>(ReceiverDetectionHelper.GeodeRegex);
    }

    public IReadOnlyList<GnssReceiverRegistration> RegisteredReceivers => _registeredReceivers;

    /// <summary>
    /// Receiver types must derive from GnssReceiver.
    /// </summary>
    public void RegisterReceiver<T>(string? deviceNameHintRegex = null) where T : GnssReceiver
    {
        var receiver = typeof(T);
        // Re-registering a type keeps its position and only replaces its hint regex, even with
        // null.
        var exists = _registeredReceivers.FirstOrDefault((registration) => registration.GnssReceiverType == receiver);
        if (exists != null)
        {
            exists.DeviceNameHintRegex = deviceNameHintRegex;
            return;
        }

        // Inserting at 0 makes the newest registration the first candidate: after registering A
        // and then B, the list is [B, A, HemisphereReceiver].
        _registeredReceivers.Insert(0, new GnssReceiverRegistration(receiver, deviceNameHintRegex));
        _logger.LogDebug("Registered receiver: '{0}'", receiver);
    }

    /// <summary>
    /// With appendToEnd false this is the same as the single-argument overload; with true, a new
    /// type goes last, and an existing type keeps its place, as in the other overload.
    /// </summary>
    public void RegisterReceiver<T>(bool appendToEnd, string? deviceNameHintRegex = null) where T : GnssReceiver
    {
        if (!appendToEnd)
        {
            RegisterReceiver<T>(deviceNameHintRegex);
        }
        else
        {
            var receiver = typeof(T);
            var exists = _registeredReceivers.FirstOrDefault((registration) => registration.GnssReceiverType == receiver);
            if (exists != null)
            {
                exists.DeviceNameHintRegex = deviceNameHintRegex;
                return;
            }

            _registeredReceivers.Add(new GnssReceiverRegistration(receiver, deviceNameHintRegex));
            _logger.LogDebug("Registered receiver: '{0}' appended", receiver);
        }
    }

    /// <summary>
    /// Probes only the container's instance of T. A thrown exception disposes it and yields false,
    /// logging everything except cancellation.
    /// </summary>
    public async Task<bool> Connect<T>(IGnssDataProvider provider) where T : IGnssReceiver
    {
        var receiver = _serviceProvider.GetRequiredService<T>();
        DetectionResult result;
        try
        {
            result = await receiver.Detect(provider);
        }
        catch (Exception ex)
        {
            if (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Detection for {0} failed", receiver);
            }

            await receiver.DisposeAsync();
            return false;
        }

        if (result == DetectionResult.Success)
        {
            _logger.LogInformation("Detected receiver type {0}", receiver);
            await UpdateCurrentReceiver(receiver).ConfigureAwait(false);
            // A successful detection still returns false if the receiver reports it is not
            // enabled.
            return receiver.IsEnabled;
        }

        _logger.LogDebug("Failed to detect required data for {0}", receiver);
        // Only ErrorOut disposes the receiver here; other non-success results return false and
        // leave the instance undisposed.
        if (result == DetectionResult.ErrorOut)
        {
            _logger.LogWarning("Detection errored out on {0}", receiver.ReceiverName);
            await receiver.DisposeAsync();
        }

        return false;
    }

    /// <summary>
    /// A registration matches if its type name contains the hint (both lowercased), if the hint
    /// matches its regex ignoring case, or if the hint contains "com5" and the type is
    /// LegacyUbloxReceiver. For example, the hint "Hemi" matches HemisphereReceiver by name.
    /// </summary>
    private bool ReceiverTypeMatchesHint(GnssReceiverRegistration registration, string? receiverTypeHint)
    {
        if (string.IsNullOrEmpty(receiverTypeHint))
        {
            return false;
        }
        var receiverTypeHintAsLowerInvariant = receiverTypeHint!;

        if (registration.GnssReceiverType.Name.ToLowerInvariant().Contains(receiverTypeHintAsLowerInvariant.ToLowerInvariant()))
        {
            return true;
        }
        if (!string.IsNullOrEmpty(registration.DeviceNameHintRegex) &&
            Regex.IsMatch(receiverTypeHintAsLowerInvariant, registration.DeviceNameHintRegex, RegexOptions.IgnoreCase))
        {
            return true;
        }

        // This test compares against the hint as given, so "COM5" does not match it.
        if (receiverTypeHintAsLowerInvariant.Contains("com5") && registration.GnssReceiverType == typeof(LegacyUbloxReceiver))
        {
            return true;
        }

        return false;
    }

    public async Task<IGnssReceiver?> DetectReceiverType(
        IGnssDataProvider provider,
        bool leaveEnabled = false,
        string? receiverTypeHint = null,
        CancellationToken? cancellationToken = default
    )
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        IGnssReceiver? foundReceiver = null;
        // Records whether the provider was enabled before the call, so that a failed detection can
        // disable a provider this method enabled itself.
        var providerWasAlreadyEnabled = false;
        if (!provider.IsEnabled)
        {
            _logger.LogDebug("Enabling {0} to detect receiver type", provider);
            await provider.Enable(cancellationToken).ConfigureAwait(false);
            // Checked after Enable, so a cancellation during enabling stops the method before any
            // receiver is probed.
            cancellationToken?.ThrowIfCancellationRequested();
        }
        else
        {
            providerWasAlreadyEnabled = true;
        }

        // Get the detection result summaries for this data provider.
        var providerKey = provider.ToString() ?? provider.GetType().Name;
        if (!_lastDetectionResults.ContainsKey(providerKey))
        {
            _lastDetectionResults.Add(providerKey, new List<DetectionResult>());
        }
        var results = _lastDetectionResults[providerKey];
        // The same list object is reused, so each run replaces the previous results for that key.
        results.Clear();

        // Make a copy of the registered receiver list and attempt to re-order it using the receiver type hint
        var registeredReceivers = new List<GnssReceiverRegistration>(_registeredReceivers);
        if (receiverTypeHint != null)
        {
            _logger.LogDebug("Detection hint: {0}", receiverTypeHint);
            // Hinted receivers come first, NmeaGnssReceiver is moved last among the unhinted ones,
            // and ties keep registration order.
            registeredReceivers.Sort((registration, otherRegistration) =>
            {
                var matches1 = ReceiverTypeMatchesHint(registration, receiverTypeHint);
                var matches2 = ReceiverTypeMatchesHint(otherRegistration, receiverTypeHint);
                if (matches1 != matches2) {
                    return matches1 ? -1 : 1;
                }
                var generic1 = registration.GnssReceiverType == typeof(NmeaGnssReceiver);
                var generic2 = otherRegistration.GnssReceiverType == typeof(NmeaGnssReceiver);
                // Both sides match or both miss at this point, so NmeaGnssReceiver is pushed back
                // only among the unhinted registrations.
                if (!matches1 && generic1 != generic2) {
                    return generic1 ? 1 : -1;
                }

                // IndexOf reads the registration list, so these indices reflect registration order.
                var index1 = _registeredReceivers.IndexOf(registration);
                var index2 = _registeredReceivers.IndexOf(otherRegistration);
                // The registration index breaks ties, which keeps the order the same across runs.
                // For example, with [Ublox, NmeaGnssReceiver, HemisphereReceiver] and the hint
                // "hemi", the sorted order is [HemisphereReceiver, Ublox, NmeaGnssReceiver].
                if (index1 < index2) {
                    return -1;
                }
                else if (index1 == index2) {
                    return 0;
                }
                else {
                    return 1;
                }
            });
        }
        else
        {
            _logger.LogDebug("No detection hint");
        }

        // If the data provider is an emulator, use that instead of detection.
        if (provider is EmulatedGnssDataProvider)
        {
            // The emulated receiver is created directly rather than resolved from the container.
            // It is chosen before its Detect call runs, and no entry is added to results.
            var receiver = new EmulatedNmeaGnssReceiver(_serviceProvider.GetService<ILoggerFactory>(), _serviceProvider.GetService<ISocketProvider>())
            {
                DataProvider = provider,
            };
            foundReceiver = receiver;

            await receiver.Detect(cancellationToken ?? CancellationToken.None);
            _logger.LogInformation("Detected emulated receiver");
        }
        else
        {
            // For every registered receiver..
            foreach (var registration in registeredReceivers)
            {
                // Cancellation is checked between candidates, so an OperationCanceledException
                // swallowed by the catch below surfaces here on the next iteration.
                cancellationToken?.ThrowIfCancellationRequested();

                // Ask for an instance of the receiver.
                var possibleReceiver = (GnssReceiver)_serviceProvider.GetRequiredService(registration.GnssReceiverType);

                // Pass the hint forward if there is one.
                possibleReceiver.DetectionHint = receiverTypeHint;

                // If this is the only receiver, then increase the detection timeout a little.
                if (registeredReceivers.Count == 1)
                {
                    // Raised on this instance only, which gives a single candidate more time
                    // because there is nothing to fall back to.
                    possibleReceiver.DetectionTimeout += 1000;
                }

                try
                {
                    // Attempt to read the data stream to determine if it matches this receiver type
                    var detectionResult = await possibleReceiver.Detect(provider);
                    results.Add(detectionResult);
                    if (detectionResult == DetectionResult.Success)
                    {
                        _logger.LogInformation("Detected receiver type {0}", possibleReceiver);
                        foundReceiver = possibleReceiver;
                        break;
                    }
                    else
                    {
                        _logger.LogDebug("Failed to detect required data for {0}", possibleReceiver);
                        await possibleReceiver.DisposeAsync();

                        // ErrorOut ends the whole search, not just this candidate.
                        if (detectionResult == DetectionResult.ErrorOut)
                        {
                            _logger.LogWarning("Detection errored out on {0}", possibleReceiver.ReceiverName);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                    {
                        _logger.LogWarning(ex, "Detection timed out for {0}", possibleReceiver);
                    }
                    else if (ex is not OperationCanceledException)
                    {
                        _logger.LogError(ex, "Detection for {0} failed", possibleReceiver);
                    }

                    // A throwing candidate is disposed and the loop moves on to the next one.
                    await possibleReceiver.DisposeAsync();
                }
            }
        }

        // Disable the provider if detection failed.
        if (foundReceiver == null && !providerWasAlreadyEnabled)
        {
            await provider.Disable().ConfigureAwait(false);
        }
        else if (!leaveEnabled)
        {
            await provider.Disable().ConfigureAwait(false);
        }
        else
        {
            await UpdateCurrentReceiver(foundReceiver).ConfigureAwait(false);
        }

        return foundReceiver;
    }

    /// <summary>
    /// Changed only by UpdateCurrentReceiver and DisposeAsync.
    /// </summary>
    public IGnssReceiver? Current { get; private set; }

    public event EventHandler<GnssDeviceErrorEventArgs>? ReceiverError;

    /// <summary>
    /// Attached only to Current's Error event, and re-raised with the host as sender.
    /// </summary>
    private void OnReceiverError(object? sender, GnssDeviceErrorEventArgs e)
    {
        RaiseReceiverError(e);
    }

    public void UpdateDataProvider(IGnssDataProvider dataProvider)
    {
        _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
    }

    public event EventHandler? CurrentGnssDeviceChanged;

    /// <summary>
    /// This is a one-shot read: it removes the entry, so a second call returns null until the next
    /// detection run for a provider with the same key.
    /// </summary>
    public IList<DetectionResult>? GetDetectionResults(IGnssDataProvider dataProvider)
    {
        var key = dataProvider.ToString() ?? dataProvider.GetType().Name;
        if (_lastDetectionResults.ContainsKey(key))
        {
            var result = _lastDetectionResults[key];
            _lastDetectionResults.Remove(key);
            return result;
        }
        return null;
    }

    /// <summary>
    /// Current is disabled and unsubscribed here, not disposed. CurrentGnssDeviceChanged fires even
    /// when Current was already null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Current != null && Current.IsEnabled)
        {
            _logger.LogInformation("Disposing current receiver connection");
            await Current.Disable().ConfigureAwait(false);
        }

        if (Current != null)
        {
            Current.Error -= OnReceiverError;
        }
        Current = null;
        RaiseCurrentGnssDeviceChanged();
    }

    private void RaiseCurrentGnssDeviceChanged()
    {
        CurrentGnssDeviceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseReceiverError(GnssDeviceErrorEventArgs e)
    {
        ReceiverError?.Invoke(this, e);
    }

    private async Task UpdateCurrentReceiver(IGnssReceiver? receiver)
    {
        // Setting the same reference does nothing and raises no event.
        if (Current == receiver)
        {
            return;
        }

        var oldReceiver = Current;
        // The handler is moved from the old receiver to the new one, so ReceiverError only ever
        // reports errors from Current.
        if (oldReceiver != null) { oldReceiver.Error -= OnReceiverError; }

        Current = receiver;
        if (receiver != null) { receiver!.Error += OnReceiverError; }

        if (oldReceiver != Current)
        {
            // Only GnssReceiver instances are disposed when they are replaced; other IGnssReceiver
            // implementations are left to their owner.
            if (oldReceiver is GnssReceiver gnssReceiver)
            {
                await gnssReceiver.DisposeAsync();
            }
            RaiseCurrentGnssDeviceChanged();
        }
    }
}
