using ELBELIA.Alta.Properties;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents an object that manages the display of screens while in harvest mode.
/// </summary>
/// <remarks>
/// Creating multiple instances of this class at the same time is not currently supported. If a second instance
/// is needed, then dispose the first before instantiating the new version.
/// </remarks>
public class HarvestScreenManager
{
    [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "False positive")]
    [SuppressMessage("Style", "IDE0058:Expression value is never used",
        Justification = "Constructor passes 'this' to the IHarvestScreenManager.")]
    private HarvestScreenManager(IHarvestScreenManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager, nameof(manager));

        // Registering the manager already held by the live instance is allowed and replaces the
        // wrapper; registering a different manager while one is live throws.
        if (Instance is not null && !ReferenceEquals(Instance.Manager, manager))
        {
            // The type and hash code of the current manager go into the message to show which
            // registration still holds the slot.
            var instanceManagerType = Instance.Manager?.GetType();
            var instanceManagerHashCode = Instance.Manager?.GetHashCode();

            throw new InvalidOperationException(
                string.Format(
                    Resource.HarvestScreenManager_HarvestScreenManager_Only_1_Harvest_screen_manager_is_allowed_to_be_instantiated_at_a_time___Please_dispose_the_other_screen_manager_before_creating_a_new_one__Currently_a_type__0__exists_as_the_manager_with_hashcode__1_,
                    instanceManagerType, instanceManagerHashCode));
        }

        // The static slot is filled before Manager is assigned, so the new wrapper is published
        // first.
        Instance = this;
        Manager = manager;
    }

    /// <summary>
    /// Gets the buttons that `appear as part of the Harvest mode user interface.
    /// </summary>
    public IEnumerable<HarvestButton> Buttons => Manager.Buttons;

    /// <summary>
    /// Gets the screen currently displayed by the <see cref="Manager"/>.
    /// </summary>
    public IView? CurrentScreen => Manager.CurrentScreen;

    /// <summary>
    /// Gets the current request.
    /// </summary>
    public HarvestScreenRequest? CurrentScreenRequest => Manager.CurrentScreenRequest;

    /// <summary>
    /// Gets the <see cref="IHarvestScreenManager"/> instance being decorated by this instance.
    /// </summary>
    public IHarvestScreenManager Manager { get; }

    /// <summary>
    /// This is static, so only one registration is live across the whole process; Dispose clears it
    /// so another manager can register.
    /// </summary>
    internal static HarvestScreenManager? Instance { get; private set; }

    /// <summary>
    /// Registers a new <see cref="IHarvestScreenManager"/> implementation.
    /// </summary>
    /// <param name="manager">
    /// The <see cref="IHarvestScreenManager"/> to register.
    /// </param>
    /// <returns>
    /// A <see cref="HarvestScreenManager"/> instance decorating the specified <paramref name="manager"/>.
    /// </returns>
    public static HarvestScreenManager Register(IHarvestScreenManager manager)
    {
        return new HarvestScreenManager(manager);
    }

    /// <summary>
    /// Releases the registration of this instance.
    /// </summary>
    public void Dispose()
    {
        // Only the static slot is cleared; the wrapped manager is not disposed or notified.
        Instance = null;
    }
}
