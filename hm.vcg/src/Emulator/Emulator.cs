using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.Threading;
using Microsoft.Extensions.Logging;
using DorneBex.Core;
using System.Linq;

namespace ELBELIA.Devices.VCG.Emulator;

public abstract class Emulator : IInterceptableCanPort, ICanPortControl
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _disposed;
    private byte _nextSequenceNumber;
    private DataChannel<CanData> _writeChannel = null!;

    private ImmutableDictionary<byte, IEmulatorModule> _moduleDictionary = ImmutableDictionary<byte,
        IEmulatorModule>.Empty;

    /// <param name="storagePath">
    /// The path to the storage file. If null or empty, the emulator module will not use
    /// storage.</param>
    /// <param name="loggerFactory">
    /// The logger factory to use for logging.
    /// </param>
    protected Emulator(string storagePath, ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger(GetType());
        StorageManager = new EmulatorStorageManager(storagePath, loggerFactory.CreateLogger<EmulatorStorageManager>());
    }

    public IReadOnlyDictionary<byte, IEmulatorModule> ModuleDictionary => _moduleDictionary;

    /// <summary>
    /// Each access copies the current snapshot into a new list.
    /// </summary>
    public IReadOnlyList<IEmulatorModule> Modules => _moduleDictionary.Values.ToList();

    protected ILogger Logger { get; }

    protected EmulatorStorageManager StorageManager { get; }

    public event EventHandler<CanDataReceivedEventArgs>? CanDataReceived;
    public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;
    public event EventHandler<CanFrameEventArgs> CanFrameReceived
    {
        // Received-frame subscriptions are accepted and discarded; this event never fires.
        add { }
        remove { }
    }

    public ImmutableList<byte> CommunicatingAddresses => _moduleDictionary.Values.Select(m => m.Address).ToImmutableList();

    public bool IsOpen { get; protected set; }

    /// <inheritdoc />
    public virtual Task<bool> CheckConnection()
    {
        return Task.FromResult(IsOpen);
    }

    /// <inheritdoc />
    public virtual async Task Open()
    {
        using var _ = await _lock.WaitAsyncAsDisposable();
        // The channel is recreated on every Open, and its consumer runs ProcessPacket one packet
        // at a time. Until the first Open, the field is null and writes throw DeviceException.
        _writeChannel = DataChannel.CreateUnbounded<CanData>((data, token) => ProcessPacket(data));

        StorageManager.Load();
        StorageManager.LoadGeneralSettings(this);

        // Settings can only be applied to modules already registered; modules added later load
        // theirs on registration.
        foreach (var m in _moduleDictionary.Values)
            StorageManager.LoadModuleSettings(m);

        IsOpen = true;
        // IsOpen is set before the reset so that modules registered during it get their settings
        // loaded. Reset runs under the lock held since entry.
        await Reset();
    }

    /// <inheritdoc />
    async ValueTask ICanPort.Write(CanFrame frame)
    {
        var channel = _writeChannel ?? throw new DeviceException("The CAN port is not available");
        var data = frame.ToCanData();
        // The packet is queued before the sent event is raised, so a failing event handler is
        // logged but never stops delivery. The queued write is still awaited afterwards.
        var task = channel.Write(data);

        try
        {
            if (data.IsCanOpen)
                await RaiseCanFrameSent(new CanFrameEventArgs(frame)).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to propagate CAN frames from CAN data");
        }
        
        await task.ConfigureAwait(false);
    }

    /// <inheritdoc />
    public ValueTask Write(byte canAddress, byte commandId, byte[] data)
    {
        return Write(new CanData(commandId, GetSequenceNumber(), 0, canAddress, data));
    }

    /// <inheritdoc />
    public async ValueTask Write(CanData data)
    {
        var channel = _writeChannel ?? throw new DeviceException("The CAN port is not available");
        var task = channel.Write(data);

        try
        {
            var frames = CanFrame.CreateDataFrames(data);
            // The sent event fires only for CANopen data that fits in a single frame; multi-frame
            // data raises nothing.
            if (data.IsCanOpen && frames.Length == 1)
                await RaiseCanFrameSent(new CanFrameEventArgs(frames[0])).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to propagate CAN frames from CAN data");
        }

        await task.ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The first caller sets the flag to 1; repeated or concurrent calls return at once, so
        // DisposeAsyncCore runs at most once.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            return;

        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public ICanPort CanPort => this;

    /// <inheritdoc />
    public virtual bool IsDetectingModules => false;

    public async ValueTask RaiseCanDataReceived(CanDataReceivedEventArgs arg)
    {
        await CanDataReceived.InvokeAsync(this, arg);
    }

    public async ValueTask RaiseCanErrorReceived(CanErrorReceivedEventArgs arg)
    {
        await CanErrorReceived.InvokeAsync(this, arg);
    }

    /// <inheritdoc />
    ValueTask ICanPortControl.Write(CanFrame frame)
    {
        return Write(frame.ToCanData());
    }

    /// <inheritdoc />
    public event EventHandler<CanFrameEventArgs>? CanFrameSent;

    /// <inheritdoc />
    ValueTask IInterceptableCanPort.ProcessPortData(CanFrame canFrame)
    {
        // Frames injected at the port are raised as received data and never reach the emulated
        // modules.
        return Send(canFrame.ToCanData());
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Resets the state of the emulator.
    /// </summary>
    /// <param name="isHardReset">
    /// <see langword="true" />, if the reset is caused by a hard reset of the hardware;
    /// otherwise <see langword="false" />.
    /// </param>
    /// <remarks>
    /// A hard reset means that everything in the emulator becomes the way it would be for a
    /// first-time power up.
    /// </remarks>
    public virtual Task Reset(bool isHardReset = true)
    {
        // Modules are reset from a snapshot of the immutable dictionary, so registrations made
        // meanwhile are not reset.
        return _moduleDictionary.Values.ForEachAsync(async m => await m.Reset(isHardReset));
    }

    /// <summary>
    /// Save the emulated device to storage.
    /// </summary>
    public void Save()
    {
        StorageManager.StoreGeneralSettings(this);
        // The general settings are stored first and the file is written only after every module's
        // settings are in the manager.
        foreach (var m in ModuleDictionary.Values)
            StorageManager.StoreModuleSettings(m);
        StorageManager.Save();
    }

    public async ValueTask Send(CanData data)
    {
        await RaiseCanDataReceived(new CanDataReceivedEventArgs(data));
    }

    protected internal void DynamicRegisterModule(IEmulatorModule module)
    {
        RegisterModule(module);
        // RegisterModule already loads settings when the port is open, so after Open the settings
        // are loaded twice.
        StorageManager.LoadModuleSettings(module);
    }

    protected internal void DynamicUnregisterModule(IEmulatorModule module)
    {
        // Only the address is matched, so whichever module holds that address is removed, even if
        // it is a different instance.
        ImmutableInterlocked.TryRemove(ref _moduleDictionary, module.Address, out _);
    }

    protected internal void RegisterModule(IEmulatorModule module)
    {
        if (IsOpen)
            StorageManager.LoadModuleSettings(module);
        // TryAdd keeps the first module for an address; a second module with the same address is
        // silently ignored, although its settings were already loaded when the port is open.
        ImmutableInterlocked.TryAdd(ref _moduleDictionary, module.Address, module);
    }

    protected virtual void Dispose(bool disposing)
    {
        _writeChannel?.Dispose();
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        if (_writeChannel is not null)
            await _writeChannel.DisposeAsync();

        foreach (var module in _moduleDictionary.Values)
            await module.DisposeAsync();
    }

    /// <summary>
    /// Preprocesses a CAN packet before it is processed by any of the modules.
    /// </summary>
    /// <param name="data">
    /// The CAN packet to process.
    /// </param>
    /// <returns>
    /// <see langword="true" />, if the emulator should not forward the packet to the
    /// modules for processing; otherwise <see langword="false" />.
    /// </returns>
    protected virtual Task<bool> PreprocessPacket(CanData data)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Process a CAN packet.
    /// </summary>
    /// <param name="data">
    /// The CAN packet to process.
    /// </param>
    protected virtual async Task ProcessPacket(CanData data)
    {
        // A subclass returning true swallows the packet before any module sees it, including
        // broadcasts.
        if (await PreprocessPacket(data)) return;

        // A registered module takes the packet alone. Receiver 0 is excluded here so it always
        // falls through to the broadcast branch.
        if (data.Receiver != 0 && _moduleDictionary.TryGetValue(data.Receiver, out var m))
        {
            await m.ProcessPacket(data);
            return;
        }
        // Receiver 0 and 0xFF are broadcast and go to every module in turn, awaited one after
        // another. A nonzero receiver with no registered module is only logged.
        if (data.Receiver is 0 or 0xFF)
        {
            foreach (var i in _moduleDictionary.Values)
                await i.ProcessPacket(data);
        }
        else
        {
            Logger.LogDebug("Emulator did not handle packet intended for destination {0}.", data.Receiver);
        }
    }

    private byte GetSequenceNumber()
    {
        _nextSequenceNumber++;
        // Wrapping from 254 skips 0xFF (reaching 0 after it), so the sequence runs 1..254, 0,
        // 1..254, 0; 0xFF is never handed out. The increment is unsynchronised, so concurrent
        // writers can receive the same number.
        if (_nextSequenceNumber == 0xFF)
            return ++_nextSequenceNumber;
        return _nextSequenceNumber;
    }

    private async ValueTask RaiseCanFrameSent(CanFrameEventArgs arg)
    {
        await CanFrameSent.InvokeAsync(this, arg);
    }
}
