using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels
{
    /// <summary>
    /// The ViewModel to contain floating countdown timer
    /// </summary>
    public partial class FloatingCycleButtonViewModel : ViewModelBase
    {
        private readonly ISettings _settings;

        /// <summary>
        /// The Text size
        /// </summary>
        [ObservableProperty] private int _fontSize;

        /// <summary>
        /// The Height
        /// </summary>
        [ObservableProperty] private int _height;

        /// <summary>
        /// The width
        /// </summary>
        [ObservableProperty] private int _width;

        public FloatingCycleButtonViewModel(
            IPluginAccessor pluginAccessor,
            ISettings settings,
            ICycleButtonStateMachine cycleButtonStateMachine,
            ILogger<FloatingCycleButtonViewModel> logger) : base(logger)
        {
            ArgumentNullException.ThrowIfNull(pluginAccessor);
            ArgumentNullException.ThrowIfNull(cycleButtonStateMachine);

            // Checked before subscribing below, because the constructor reads and watches these
            // settings straight away.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            CycleMachine = cycleButtonStateMachine;

            // Watch for user setting changes
            _settings.CountdownCycleDataChanged += WhenSettingsChange;

            // Make the data changes
            Update();
        }

        /// <summary>
        /// Gets or sets the cycle state machine.
        /// </summary>
        public ICycleButtonStateMachine CycleMachine { get; set; }

        /// <summary>
        /// Gets or sets the collection mode.
        /// </summary>
        protected CollectionMode CollectionMode { get; set; }

        /// <summary>
        /// Gets or sets the IsTwin switch
        /// </summary>
        protected bool IsTwin { get; set; }

        // COMMANDS

        /// <summary>
        /// Sends a message on Enter keypresses
        /// </summary>
        [RelayCommand]
        private void OnPreviewKeyUp(KeyPressArgs args)
        {
            // Enter pressed
            if (args.Key == Key.Enter)
            {
                // The payload is empty; listeners act on the "EnterPressed" notification text
                // alone.
                WeakReferenceMessenger.Default.Send(new NotificationMessage<string>(string.Empty, "EnterPressed"));
            }
        }

        /// <summary>
        /// Update the button size and font size for the current settings
        /// </summary>
        private void Update()
        {
            var data = _settings.CountdownCycleData;

            // A fixed size button uses a fixed font size
            if (data.IsFixedStyle)
            {
                // This value survives only when FloatingSize is not Small, Medium or Large. Those
                // three sizes overwrite FontSize with their own value in the switch below.
                FontSize = 40; // 40 is the magic number for the fixed size
            }

            (int height, int width, int fontSize) = data.FloatingSize switch
            {
                ButtonSize.Small => (120, 120, 34),
                ButtonSize.Medium => (200, 200, 52),
                ButtonSize.Large => (250, 250, 90),
                _ => (150, 150, FontSize)
            };

            // A size outside Small, Medium and Large gives a 150 x 150 button and keeps the
            // current FontSize. That is 40 for a fixed style, otherwise whatever was set last (0
            // on first use).
            Height = height;
            Width = width;
            FontSize = fontSize;
        }

        /// <summary>
        /// Update the button size for the new settings
        /// </summary>
        private void WhenSettingsChange(object sender, EventArgs e)
        {
            // The same sizing rules are applied to every change, so the view always matches the
            // current settings.
            Update();
        }
    }

}
