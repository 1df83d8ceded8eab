/*
 * Checks that a firmware update finishes when every reply arrives before the write that triggered
 * it returns. FastModule stands in for the communication layer, command processor and CAN port at
 * once, and its Write hands a reply straight to the VCGFirmwareCommands under test. The commands
 * object is built around the module and then stored back on it, so writes and replies loop through
 * the same pair. OneFrameFirmware gives the update a single frame to send.
 */
using System.Collections.Immutable;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging.Abstractions;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;

namespace hm.vcg.Tests;

public class VCGFirmwareCommandsTests
{
    private const byte ModuleAddress = 0x41;

    /// <summary>
    /// A module that answers each bootloader packet before the write that sent it has returned.
    /// </summary>
    private sealed class FastModule : IVCGCommunication, IVCGCommandProcessor, ICanPort
    {
        /// <summary>
        /// Assigned after construction because VCGFirmwareCommands takes the module; Write
        /// dereferences it, so it must be set before Update runs.
        /// </summary>
        public VCGFirmwareCommands Commands = null!;

        public IVCGCommandProcessor CommandProcessor => this;
        public IVCGCommandRegistry CommandRegistry { get; } = new VCGCommandRegistry();
        public ICanPort CanPort => this;
        public bool IsEnabled => true;
        public bool IsOpen => true;
        public ImmutableList<byte> CommunicatingAddresses => [ModuleAddress];

        /// <summary>
        /// Subscriptions are dropped, so replies reach the commands only through Write.
        /// </summary>
        public event EventHandler<CanDataReceivedEventArgs>? CanDataReceived { add { } remove { } }
        public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived { add { } remove { } }
        public event EventHandler<CanFrameEventArgs>? CanFrameReceived { add { } remove { } }

        public async ValueTask Write(CanData data)
        {
            // Update is answered with Ready; RTS and every data frame with OK.
            byte reply = data.CommandId == VCGFirmwareCommands.UpdateFirmwareCM && data.Data[0] == 0x01 ? (byte)0x11 : (byte)0x82;
            // The reply is processed inside Write, before it completes, which is the ordering this
            // test exercises.
            await Commands.ProcessReply(new CanDataReceivedEventArgs(new CanData(VCGFirmwareCommands.UpdateFirmwareCM, 0, ModuleAddress, 0, [reply])));
        }

        /// <summary>
        /// Throws, so an update routed through this overload fails the test.
        /// </summary>
        public ValueTask Write(byte canAddress, byte commandId, byte[] data) => throw new NotSupportedException();
        public ValueTask Write(CanFrame frame) => throw new NotSupportedException();
        public Task<bool> CheckConnection() => Task.FromResult(true);
        public Task Open() => Task.CompletedTask;
        public ValueTask DisposeAsync() => default;
        public void ActivateCommand(IVCGCommand command) { }
        public void ActivateCommands(IVCGCommandRegistry commandRegistry) { }
        public void DeactivateCommand(IVCGCommand command) { }
        public Task Enable() => Task.CompletedTask;
        public Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand vcgCommand) => throw new NotSupportedException();
        public Task ProcessCanError(CanErrorReceivedEventArgs e) => Task.CompletedTask;
        public ValueTask Send(IVCGCommand command, CanData? data = null, CanCommandType? type = null) => default;
        public void NotifyErrorOccurred(ErrorEventArgs args) { }
        public void NotifyWarningOccurred(WarningEventArgs e) { }
    }

    private sealed class OneFrameFirmware : IFirmware
    {
        public byte[] Data => [0x00, 0x02, 0xAB, 0xCD];
        public Version Version => new(7, 58, 0);
        /// <summary>
        /// Returns the whole data as the one frame to send.
        /// </summary>
        public Queue<byte[]> GetFrames() => new([Data]);
    }

    [Fact]
    public async Task UpdateCompletesWhenTheModuleRepliesBeforeTheWriteReturns()
    {
        var module = new FastModule();
        module.Commands = new VCGFirmwareCommands(module, new DorneBex.Core.IO.Ports.SerialPortProvider(NullLoggerFactory.Instance), NullLoggerFactory.Instance);

        // Passes if Update returns without throwing; no other assertion is made.
        await module.Commands.Update([(ModuleAddress, new OneFrameFirmware())]);
    }
}
