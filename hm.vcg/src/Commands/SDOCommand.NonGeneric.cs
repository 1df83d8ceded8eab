/*
 * Builds SDO read and write requests for one CAN node and matches the SDO responses that come back
 * to the single command pending on this handler. Read and Write pick the object index from
 * SDOIndexes, store the requested sub-index in PendingSdoSubIndex and send the frame. ProcessReply
 * keeps only SDO responses to or from SdoReceiverNodeId and routes them three ways: write
 * acknowledgements go to CompleteSdoWriteCommand, aborts go to HandleSdoError, and all other
 * replies go to the derived ProcessSdoReply. PendingSdoSubIndex is set on every send and cleared
 * in CompleteCommand, so a reply only completes the command it belongs to.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands;

public abstract class SDOCommand : VCGCommand
{
    /// <summary>
    /// sdoIndex is the set of object indexes this handler owns; ProcessReply ignores responses
    /// whose index is not in it, and Read and Write refuse to address any index outside it.
    /// </summary>
    protected SDOCommand(short[] sdoIndex, int commandKey, IVCGCommunication grainGageDevice, ILoggerFactory loggerFactory) : base(commandKey, grainGageDevice, loggerFactory) {
        SDOIndexes = sdoIndex;
    }

    public override bool IsHandler => true;

    /// <summary>
    /// The null-forgiving operator only silences the compiler, so this can still return null before
    /// anything has been sent.
    /// </summary>
    public override CanData SendData => LastSent!;

    protected internal short[] SDOIndexes { get; }
    /// <summary>
    /// Holds the sub-index of the request in flight; null means a reply with any sub-index is
    /// accepted as its answer.
    /// </summary>
    protected byte? PendingSdoSubIndex { get; set; }
    /// <summary>
    /// Used both as the destination of outgoing requests and as the filter on incoming responses,
    /// so overriding it changes both.
    /// </summary>
    protected virtual byte SdoReceiverNodeId => ReceiverNodeId;
    protected override CanCommandType Type => CanCommandType.Normal;
    /// <summary>
    /// When true, a write acknowledgement that arrives with nothing pending starts a fresh Read of
    /// the same sub-index.
    /// </summary>
    public bool SyncWithGrainGageAfterThirdPartyUpdate;

    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args) {
        CanData data = args.Data;
        //Filter stuff
        if (data.IsCanOpen && data.PacketType == PacketType.SdoResponse &&
            (data.Sender == SdoReceiverNodeId || data.Receiver == SdoReceiverNodeId)) {
            //Check the command specifier first
            if (data.CommandSpecifier == CanOpenSdoCommandSpecifiers.TransferAbortError && IsPending && data.Index == 0x1000) {
                // An abort with index 0x1000 is failed here while a command is pending, even
                // though that index is not in SDOIndexes.
                await HandleSdoError(args.Data).ConfigureAwait(false);
            } else if (SDOIndexes.Contains(data.Index)) {
                // A reply with nothing pending is only logged, and processing continues below
                // anyway.
                if (!IsPending) {
                    Logger.LogDebug(
                        "{0} received SDO response {1:X2}:{2:X} {3}  but was not pending. Received: {4}", Name,
                        data.Index, data.SubIndex, data.CommandSpecifier, data);
                }

                if (data.CommandSpecifier == CanOpenSdoCommandSpecifiers.WriteSuccessResponse) {
                    await CompleteSdoWriteCommand(args).ConfigureAwait(false);
                } else if (data.CommandSpecifier == CanOpenSdoCommandSpecifiers.TransferAbortError) {
                    // Handled is set before the error is processed, so the abort is marked
                    // consumed even when nothing was pending to fail.
                    args.Handled = true;
                    await HandleSdoError(data).ConfigureAwait(false);
                }
                else {
                    await ProcessSdoReply(args).ConfigureAwait(false);
                    if (IsPending) {
                        // Auto-completes when no sub-index is pending, or when both the sub-index
                        // and the index match the last frame sent. For example, after a request to
                        // 0x2001:03, a reply on 0x2001:03 completes the command, but a reply on
                        // 0x2001:04 leaves it pending.
                        if (PendingSdoSubIndex == null ||
                            (PendingSdoSubIndex == args.Data.SubIndex &&
                             LastSent?.Index == args.Data.Index)) {
                            Logger.LogWarning(
                                "SDO {0:X2} was processed but not completed by derived class {1}. Auto completing pending command.",
                                data.Index, Name);
                            await CompleteCommand().ConfigureAwait(false);
                        } else if(args.Handled){
                            Logger.LogDebug(
                                "{0} handled {1:X2}:{2:X2} but did not complete pending command {3:X2}:{4:X2}.",
                                Name, args.Data.Index, args.Data.SubIndex, LastSent?.Index, PendingSdoSubIndex);
                        }
                    }
                }
            }
        }
    }

    protected abstract ValueTask ProcessSdoReply(CanDataReceivedEventArgs args);
    /// <summary>
    /// With no explicit index and exactly one registered index, that index is used. With several
    /// registered indexes the caller must pass one, otherwise this throws.
    /// </summary>
    protected internal Task Write(byte subIndex, byte[] data, int? timeout = null, short? sdoIndex = null) {
        if (sdoIndex == null && SDOIndexes.Length == 1) { sdoIndex = SDOIndexes.First(); }
        if (sdoIndex != null && !SDOIndexes.Contains(sdoIndex.Value)) { throw new InvalidOperationException($"Sdo index {sdoIndex:X2} was not registered with the command"); }

        if (sdoIndex != null) {
            return ExecuteSdoWrite(sdoIndex.Value, subIndex, data, timeout);
        }
        throw new InvalidOperationException("SDO index must be specified");
    }

    /// <summary>
    /// Clearing the sub-index first means a late reply to the finished request cannot match a later
    /// one.
    /// </summary>
    protected override ValueTask CompleteCommand(Exception ex, bool synchronous = false) {
        //Clear the pending SDO command sub-index
        PendingSdoSubIndex = null;
        return base.CompleteCommand(ex, synchronous);
    }

    protected virtual async Task CompleteSdoWriteCommand(CanDataReceivedEventArgs args) {
        if (IsPending) {
            //Make sure the sub index of the reply matches what we sent out originally
            if (PendingSdoSubIndex == null || PendingSdoSubIndex == args.Data.SubIndex) {
                args.Handled = true;
                await CompleteCommand().ConfigureAwait(false);
            } else {
                Logger.LogWarning(
                    "{0} was not completed because the incoming command reply ({1:X2}) did not match the outgoing sub index {2:X2}",
                    Name, args.Data.SubIndex, PendingSdoSubIndex);
            }
        } else {
            Logger.LogDebug("{0} did not have pending command when write success received", Name);

            if (SyncWithGrainGageAfterThirdPartyUpdate) {
                Logger.LogDebug("{0} may have been updated by third pary, syncing Mirus with GrainGage", Name);
                // The read is not awaited. It passes no index, so it resolves only when exactly
                // one index is registered and throws inside the task otherwise.
                TaskExtensions.SafeFireAndForget(Task.Run(() => Read(args.Data.SubIndex)), Logger);
            }
        }
    }

    protected virtual Task ExecuteSdoRead(short sdoIndex, byte subIndex, byte[] data = null, int? timeout = null) {
        // The first argument picks the request kind: false builds a read request here and true
        // builds a write request in ExecuteSdoWrite.
        CanData canData = CanData.CreateSdoRequest(false, sdoIndex, subIndex, data, SdoReceiverNodeId);
        // Recorded before Send so that a reply arriving quickly can already be matched.
        PendingSdoSubIndex = subIndex;
        PendingCommandName = $"SDO Read {sdoIndex:X2}:{subIndex:X2}";
        return Send(false, Type, canData, timeout);
    }

    protected virtual Task ExecuteSdoWrite(short sdoIndex, byte subIndex, byte[] data, int? timeout = null) {
        CanData canData = CanData.CreateSdoRequest(true, sdoIndex, subIndex, data, SdoReceiverNodeId);
        PendingSdoSubIndex = subIndex;
        PendingCommandName = $"SDO Write {sdoIndex:X2}:{subIndex:X2}";
        return Send(false, Type, canData, timeout);
    }

    protected virtual Task HandleSdoError(CanData data) {
        Logger.LogWarning(
            "Command handler {0}({1:X2}) for command {2} detected an SDO error {3}", Name,
            SdoReceiverNodeId, PendingCommandName, data.CommandSpecifier);
        // Delegates with no related properties, so only the pending command is failed.
        return HandleSdoError(data, CommandKey);
        
    }
    /// <summary>
    /// Handles the SDO command error by making some smart decisions by the error
    /// message.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="relatedProperties"></param>
    /// <returns>true if the pending command was failed</returns>
    protected async Task<bool> HandleSdoError(CanData data, int commandKey, params DeviceProperty[] relatedProperties) {
        // The abort code is read as a 32-bit value from the start of the payload.
        int error = EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Native);
        Logger.LogError(
            "Received an SDO error condition message: {0:X8}", error);
        string msg = string.Format(
            Resources.SDOCommand_HandleSdoError_An_error_occurred_for_command_index__0_X2___1_X_, data.Index,
            data.SubIndex);
        // Known abort codes map to localized reasons. Any other code is shown in hex through the
        // unknown-code message.
        string reason = error switch {
            0x504000 => Resources.SDOCommand_HandleSdoError_SDO_protocol_timed_out,
            0x6040043 => Resources.SDOCommand_HandleSdoError_General_parmameter_incompatibility,
            0x5040001 => Resources.SDOCommand_HandleSdoError_Client__server_command_specifier_not_valid_or_unknown_,
            0x5040005 => Resources.SDOCommand_HandleSdoError_Out_of_memory_,
            0x6010000 => Resources.SDOCommand_HandleSdoError_Unsupported_access_to_an_object_,
            0x6010001 => Resources.SDOCommand_HandleSdoError_Attempt_to_read_a_write_only_object_,
            0x6010002 => Resources.SDOCommand_HandleSdoError_Attempt_to_write_a_read_only_object_,
            0x6020000 => Resources.SDOCommand_HandleSdoError_Object_does_not_exist_in_the_object_dictionary_,
            0x6040047 => Resources.SDOCommand_HandleSdoError_General_internal_incompatibility_in_the_device_,
            0x6060000 => Resources.SDOCommand_HandleSdoError_Access_failed_due_to_a_hardware_error_,
            0x6070010 => Resources.SDOCommand_HandleSdoError_Data_type_does_not_match__length_of_service_parameter_does_not_match,
            0x6070012 => Resources.SDOCommand_HandleSdoError_Data_type_does_not_match__length_of_service_parameter_too_high,
            0x6070013 => Resources.SDOCommand_HandleSdoError_Data_type_does_not_match__length_of_service_parameter_too_low,
            0x6090011 => Resources.SDOCommand_HandleSdoError_Sub_index_does_not_exist_,
            0x6090030 => Resources.SDOCommand_HandleSdoError_Invalid_value_for_parameter__download_only__,
            _ => string.Format(Resources.SDOCommand_HandleSdoError_Unknown_SDO_error_code__0_X2_, error)
        };
        msg += Environment.NewLine + reason;
        Logger.LogError(msg);
        //If the error was servicing a user initiated request,
        //Fail the command with the reason.
        bool handled = false;
        // An error that arrives while nothing is pending is only logged, and the method returns
        // false.
        if (IsPending) {
            Logger.LogWarning(
                "Failing the pending SDO command '{0} {1:X2}", PendingCommandName,
                SdoReceiverNodeId);
            DeviceCommandException ex = new(msg);
            // Each related property gets both a query error and a setting error, because the
            // failed request may have been either a read or a write.
            if (relatedProperties != null) {
                foreach (DeviceProperty prop in relatedProperties) {
                    prop.RaiseQueryError(ex);
                    prop.RaiseSettingError();
                }
            }
            await FailCommand(ex).ConfigureAwait(false);
            handled = true;
        }
        return handled;
    }

    /// <summary>
    /// Resolves the object index by the same rules as Write(byte, byte[], …).
    /// </summary>
    protected Task Read(byte subIndex, short? sdoIndex = null) {
        if (sdoIndex == null && SDOIndexes.Length == 1) { sdoIndex = SDOIndexes.First(); }
        if (sdoIndex != null && !SDOIndexes.Contains((short)sdoIndex)) { throw new InvalidOperationException($"Sdo index {sdoIndex:X2} was not registered with the command"); }

        if (sdoIndex != null) {
            return ExecuteSdoRead((short)sdoIndex, subIndex);
        }
        throw new InvalidOperationException("SDO index must be specified");
    }

    protected Task Write<TSetting>(DeviceSetting<TSetting> setting, byte subIndex,
        short? sdoIndex = null) where TSetting : struct {
        // Unwraps the setting and uses the generic value overload below.
        return Write(setting.Value, subIndex, sdoIndex);
    }

    protected Task Write<TSetting>(TSetting value, byte subIndexByte, short? sdoIndex = null, int? timeout = null) where TSetting : struct {
        byte[] newBytes;
        // Both float and double are narrowed to a 4-byte single. Every listed integer type goes
        // through Convert.ToInt32, so a long outside Int32 range makes Convert throw
        // OverflowException.
        if (typeof(TSetting) == typeof(float) || typeof(TSetting) == typeof(double)) {
            newBytes = EndianAwareBitConverter.GetBytes(Convert.ToSingle(value), Endianness.Native);
        } else if (typeof(TSetting) == typeof(int) || typeof(TSetting) == typeof(short) || typeof(TSetting) == typeof(long) || typeof(TSetting) == typeof(byte)) {
            newBytes = EndianAwareBitConverter.GetBytes(Convert.ToInt32(value), Endianness.Native);
        } else if (typeof(TSetting) == typeof(bool)) {
            newBytes = EndianAwareBitConverter.GetBytes(Convert.ToBoolean(value), Endianness.Native);
        } else if (typeof(TSetting).IsEnum) {
            // Enums are always encoded as Int32, whatever their underlying type is.
            Logger.LogDebug(
                "Assuming 32 bit integer conversion for {0} with value {1}", typeof(TSetting), value);
            newBytes = EndianAwareBitConverter.GetBytes(Convert.ToInt32(value), Endianness.Native);
        } else {
            throw new NotSupportedException($"Unsupported data type {typeof(TSetting)}");
        }

        // Payloads longer than four bytes are rejected before anything is sent.
        if (newBytes.Length > 4) {
            throw new InvalidOperationException();
        }
        return Write(subIndexByte, newBytes, timeout, sdoIndex);
    }
}
