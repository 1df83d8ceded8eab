/*
 * Keeps a rolling text console of the debug stream from the kernel command module. Each received
 * chunk is appended as a line to a StringBuilder capped near MaxBufferSize characters, with the
 * oldest characters dropped first. The whole buffer is then republished as ConsoleText for the
 * view to bind to. The event handler is attached in the constructor and detached in Dispose.
 */
using System;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class DebugStreamingDiagnosticViewModel : ViewModelBase
    {
        private const int MaxBufferSize = 10000;

        private readonly Tpdo4KernelCommand _module;
        [ObservableProperty] private string _consoleText;
        /// <summary>
        /// Capacity is reserved at twice the cap.
        /// </summary>
        private readonly StringBuilder _textBuilder = new(MaxBufferSize * 2);

        public DebugStreamingDiagnosticViewModel(Tpdo4KernelCommand module, ILogger<DebugStreamingDiagnosticViewModel> logger)
            : base(logger)
        {
            _module = module ?? throw new ArgumentNullException(nameof(module));
            _module.DebugStreamDataReceived += ModuleOnDebugStreamDataReceived;
        }

        protected override void Dispose(bool disposing)
        {
            _module.DebugStreamDataReceived -= ModuleOnDebugStreamDataReceived;
            base.Dispose(disposing);
        }

        private void ModuleOnDebugStreamDataReceived(object sender, ModuleDebugStreamDataEventArgs args)
        {
            UpdateBuffer(args.DebugData);
        }

        private void UpdateBuffer(string data)
        {
            // reduce the size of the buffer if our new data would push it
            // the data plus a newline
            if (_textBuilder.Length + data.Length + 1 > MaxBufferSize)
            {
                // Trims exactly the overflow from the front. For example, with 9995 characters
                // held and a 10-character chunk, 9995 + 10 + 1 = 10006, so 6 leading characters
                // are removed before appending.
                _textBuilder.Remove(0,
                    _textBuilder.Length + data.Length + 1 - MaxBufferSize);
            }

            _textBuilder.AppendLine(data);
            // The full buffer is copied to a new string on every chunk, so each update raises a
            // change for the whole console text.
            ConsoleText = _textBuilder.ToString();
        }
    }
}
