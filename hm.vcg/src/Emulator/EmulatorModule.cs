/*
 * Emulates one CAN node. Subclasses expose properties tagged with SDO attributes and register
 * periodic actions, and this base routes incoming packets to them. ProcessPacket drops every
 * packet unless the run state is Running. It passes RPDO payloads to overridable handlers and
 * answers SDO reads and writes by finding the tagged property through a reflection-built cache,
 * converting between little-endian bytes and the property's type. Responses and abort codes go
 * back through the parent emulator's Send without being awaited. SetRunState allows one transition
 * at a time under a semaphore and starts or stops all registered cyclic events; disposal stops the
 * module once and then disposes that semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

using ELBELIA.Devices.VCG;

using DorneBex.Core;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

using static DorneBex.Core.ObjectExtensions;
using static DorneBex.Core.EndianAwareBitConverter;

namespace ELBELIA.Devices.VCG.Emulator;

/// <summary>
/// Abstract base class for emulator modules
/// </summary>
/// <typeparam name="TEmulator">Parent emulator type</typeparam>
public abstract class EmulatorModule<TEmulator> : IEmulatorModule, IAsyncDisposable
    where TEmulator : Emulator
{
    /// <summary>
    /// Timer factory handed to each CyclicEvent when it is registered, so every event owns its own
    /// periodic timer.
    /// </summary>
    private readonly ITimerProvider _timerProvider;
    /// <summary>
    /// Cyclic events grouped by the static type of their key, so TriggerCyclicEvent only scans
    /// events registered with the same T. Events added after Start do not run until the next Start.
    /// </summary>
    private readonly ConcurrentDictionary<Type, List<CyclicEvent>> _cyclicActions = new();
    /// <summary>
    /// Single-slot semaphore that allows one run state transition at a time. DisposeAsyncCore
    /// disposes it, and after that SetRunState returns without doing anything.
    /// </summary>
    private readonly SemaphoreSlim _runStateLock = new(1, 1);
    /// <summary>
    /// Holds 0 until DisposeAsync first runs and 1 afterwards; it is an int so
    /// Interlocked.CompareExchange can guard it.
    /// </summary>
    private int _disposed;
    private RunState _runState;
    /// <summary>
    /// Built once in each constructor from the runtime type, so attributes on subclass properties
    /// are included.
    /// </summary>
    private SdoPropertyTypeMetadata _thisMetadata;

    /// <summary>
    /// Intializes a <see ref="EmulatorModule{TEmulator}"/>
    /// </summary>
    /// <param name="name">Module name</param>
    /// <param name="address">Module address</param>
    /// <param name="parent">Parent emulator</param>
    /// <param name="timerProvider">Timer factory</param>
    /// <param name="logger">Logging mechanism</param>
    /// <exception cref="ArgumentNullException">Parent <paramref name="parent"/> is <c>null</c></exception>
    protected EmulatorModule(string name, byte address, TEmulator parent, ITimerProvider timerProvider, ILogger<EmulatorModule<TEmulator>> logger)
    {
        _timerProvider = timerProvider;
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Address = address;
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Name = name;

        // Reflects over GetType(), the most derived type, before the subclass constructor body
        // runs; building the cache only reads attributes and creates delegates, not property
        // values. Two SDO properties with the same key make ToDictionary throw, which fails
        // construction.
        BuildSdoPropertyCache();
    }

    /// <summary>
    /// Intializes a <see ref="EmulatorModule{TEmulator}"/>
    /// </summary>
    /// <param name="name">Module name</param>
    /// <param name="address">Module address</param>
    /// <param name="parent">Parent emulator</param>
    /// <param name="timerProvider">Timer factory</param>
    /// <param name="loggerFactory">Logging factory</param>
    /// <exception cref="ArgumentNullException">Parent <paramref name="parent"/> is <c>null</c></exception>
    protected EmulatorModule(string name, byte address, TEmulator parent, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
    {
        _timerProvider = timerProvider;
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        Address = address;
        // The logger category comes from the runtime type rather than from EmulatorModule.
        Logger = loggerFactory.CreateLogger(GetType());
        Name = name;

        BuildSdoPropertyCache();
    }

    /// <summary>
    /// Gets the module's parent emulator
    /// </summary>
    public TEmulator Parent { get; }

    /// <summary>
    /// Gets the logger service for this module
    /// </summary>
    protected ILogger Logger { get; set; }

    /// <summary>
    /// Gets the module's SAE-J1939 address
    /// </summary>
    public byte Address { get; }

    /// <summary>
    /// Gets the module's name
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the module's run state
    /// </summary>
    public RunState RunState
    {
        get => _runState;
        private set
        {
            // Equal values return early, so RunStateChanged only fires on a real change, with the
            // new value first and the old value second.
            if (_runState == value)
                return;

            var oldValue = _runState;
            _runState = value;
            RunStateChanged?.Invoke(this, new ValueChangedEventArgs<RunState>(value, oldValue));
        }
    }
    
    /// <summary>
    /// Fires when RunState changes
    /// </summary>
    public EventHandler<ValueChangedEventArgs<RunState>>? RunStateChanged;

    /// <summary>
    /// Changes the module's run state
    /// </summary>
    /// <param name="runState">New run state</param>
    /// <returns>Task</returns>
    public async Task SetRunState(RunState runState)
    {
        IDisposable runStateLock;
        try
        {
            // The wait sits in its own try so that, once DisposeAsyncCore has disposed the
            // semaphore, late calls return quietly instead of throwing.
            runStateLock = await _runStateLock.WaitAsyncAsDisposable();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        using (runStateLock)
        {
            // Checked under the lock, so a request for the current state does nothing and
            // concurrent identical requests run the transition once.
            if (runState == RunState)
                return;
            switch (runState)
            {
                case RunState.Stopped:
                    // Cyclic events are stopped before the state flips, so ProcessPacket keeps
                    // accepting packets until the timers have stopped.
                    await Stop();
                    RunState = RunState.Stopped;
                    break;
                case RunState.Running:
                    try
                    {
                        // The state becomes Running before Start, so packets that arrive while
                        // cyclic events are starting are already processed. If Start throws, the
                        // error is logged, the events are stopped again and the state falls back
                        // to Stopped, so the caller never sees the exception.
                        RunState = RunState.Running;
                        await Start();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Emulator node failed to enter run state");
                        await Stop();
                        RunState = RunState.Stopped;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Processes a packet
    /// </summary>
    /// <param name="data">CAN packet</param>
    public virtual async Task ProcessPacket(CanData data)
    {
        // Every packet type is dropped with a warning while the module is not Running, including
        // SDO requests, so no SDO response or abort is sent either.
        if (RunState != RunState.Running)
        {
            Logger.LogWarning("CAN data ignored while in stopped state {CanData}.", data);
            return;
        }

        switch (data.PacketType)
        {
            // NMT packets are accepted and ignored here.
            case PacketType.Nmt:
                break;
            // Each RPDO handler is awaited, so a slow override delays the return of ProcessPacket.
            case PacketType.Rpdo1:
                await HandleRpdo1(data.Data);
                break;
            case PacketType.Rpdo2:
                await HandleRpdo2(data.Data);
                break;
            case PacketType.Rpdo3:
                await HandleRpdo3(data.Data);
                break;
            case PacketType.Rpdo4:
                await HandleRpdo4(data.Data);
                break;
            case PacketType.SdoRequest:
                // Any exception from HandleSdoWrite or HandleSdoRead, including an unknown index
                // or a failed conversion, is turned into a transfer abort response below.
                try
                {
                    switch (data.CommandSpecifier)
                    {
                        case CanOpenSdoCommandSpecifiers.WriteRequest:
                        {
                            var self = this;
                            // The write is applied before the success response is built, so a
                            // failed write never gets a WriteSuccessResponse.
                            HandleSdoWrite(data.Index, data.SubIndex, data.Data);
                            var response = CanData.CreateSdoResponse(CanOpenSdoCommandSpecifiers.WriteSuccessResponse,
                                                                     data.Index, data.SubIndex, self.Address,
                                                                     data.Sender, null);
                            // The send runs on the thread pool and is not awaited, so
                            // ProcessPacket returns before the response is out; send failures are
                            // logged through SafeFireAndForget.
                            Task.Run(() => self.Parent.Send(response)).SafeFireAndForget(Logger);
                        }
                            break;

                        case CanOpenSdoCommandSpecifiers.ReadRequest:
                        {
                            var self = this;
                            // The value is read and serialized before the response is built; an
                            // exception here skips the response and goes to the abort path.
                            var responseData = HandleSdoRead(data.Index, data.SubIndex);
                            var response = CanData.CreateSdoResponse(CanOpenSdoCommandSpecifiers.ReadResponse,
                                                                     data.Index, data.SubIndex, self.Address,
                                                                     data.Sender, responseData);
                            Task.Run(() => self.Parent.Send(response)).SafeFireAndForget(Logger);
                        }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    var self = this;
                    Logger.LogDebug("Error occurred while processing SDO request for {0:X4}:{1:X}: {2}.", data.Index, data.SubIndex, ex);

                    // Only InvalidSdoSubIndexException maps to SdoBadSubIndex. Every other
                    // failure, InvalidSdoIndexException included, answers with SdoBadParameter,
                    // encoded as little-endian bytes.
                    var error = ex is InvalidSdoSubIndexException ? VCG.SdoBadSubIndex : VCG.SdoBadParameter;
                    var responseData = CanData.CreateSdoResponse(CanOpenSdoCommandSpecifiers.TransferAbortError, data.Index, data.SubIndex, self.Address, data.Sender, GetBytes(error, Endianness.LittleEndian));
                    Task.Run(() => self.Parent.Send(responseData)).SafeFireAndForget(Logger);
                }
                break;

            default:
                // CANopen packet types without a case above are only logged; anything that is not
                // CANopen goes to HandleLegacyPacket.
                if (data.IsCanOpen)
                {
                    Logger.LogDebug("Module of type {0} did not handle packet of type {1}.", GetType().Name, data.PacketType);
                }
                else
                {
                    await HandleLegacyPacket(data);
                }

                break;
        }

        
    }

    /// <inheritdoc />
    public virtual async Task Reset(bool isHardReset)
    {
        // A reset is a stop, a 10 ms pause and a start, each going through the locked SetRunState.
        await SetRunState(RunState.Stopped);
        await Task.Delay(10);
        await SetRunState(RunState.Running);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only the first caller flips _disposed from 0 to 1 and runs the cleanup; later calls
        // return at once.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            return;

        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Maps raw SDO bytes to the requested type, reading little-endian from offset 0. For int, the
    /// bytes 10 27 00 00 give 10000. Byte and bool use only the first byte, so 00 reads false and
    /// any non-zero byte reads true. Enums are read as a 4-byte int and then converted. Byte arrays
    /// pass through unchanged, and char arrays map each byte to one char.
    /// </summary>
    private static object DeserializeValue(byte[] value, Type type)
    {
        if (type == typeof(int))
            return ToInt32(value, 0, Endianness.LittleEndian);
        if (type == typeof(uint))
            return ToUInt32(value, 0, Endianness.LittleEndian);
        if (type == typeof(short))
            return ToInt16(value, 0, Endianness.LittleEndian);
        if (type == typeof(ushort))
            return ToUInt16(value, 0, Endianness.LittleEndian);
        if (type == typeof(byte))
            return value[0];
        if (type == typeof(float))
            return ToSingle(value, 0, Endianness.LittleEndian);
        if (type == typeof(byte[]))
            return value;
        if (type == typeof(char[]))
            return value.Select(c => (char)c).ToArray();
        if (type == typeof(bool))
            return value[0] != 0;
        if (type.IsEnum)
            return Enum.ToObject(type, ToInt32(value, 0, Endianness.LittleEndian));

        // Types outside this list, such as long or double, throw here, and ProcessPacket answers
        // that with SdoBadParameter.
        throw new InvalidOperationException($"Invalid SDO property type {type.Name}.");
    }

    /// <summary>
    /// Turns a property value into SDO bytes, widening integral types of up to 32 bits to a 4-byte
    /// little-endian int. For example, the short -2 becomes FE FF FF FF and the byte 5 becomes 05
    /// 00 00 00.
    /// </summary>
    private static byte[] SerializeValue(object value)
    {
        // uint is handled first with an unchecked cast, because Convert.ToInt32 would overflow
        // above int.MaxValue. So 0xFFFFFFFF becomes -1 and is written as FF FF FF FF.
        if (value is uint uintValue)
            return GetBytes(unchecked((int)uintValue), Endianness.LittleEndian);
        if (value is int or uint or short or ushort or byte)
            return GetBytes(Convert.ToInt32(value), Endianness.LittleEndian);
        if (value is float floatValue)
            return GetBytes(floatValue, Endianness.LittleEndian);
        if (value is byte[] bytesValue)
            return bytesValue;
        if (value is char[] charValue)
            return charValue.Select(c => (byte)c).ToArray();
        // bool is padded to four bytes, with 1 or 0 in the first byte.
        if (value is bool boolValue)
            return [ (byte)(boolValue ? 1 : 0), 0, 0, 0 ];
        if (value.GetType().IsEnum)
            return GetBytes(Convert.ToInt32(value), Endianness.LittleEndian);

        throw new InvalidOperationException($"Invalid SDO property type {value.GetType().Name}.");
    }

    /// <summary>
    /// Stops the module and releases the run state lock
    /// </summary>
    /// <remarks>
    /// Implementations must ensure awaited calls have ConfigureAwait(false)
    /// </remarks>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        // SetRunState takes the lock first, so disposal waits for any transition in progress
        // before the semaphore is disposed.
        await SetRunState(RunState.Stopped).ConfigureAwait(false);
        _runStateLock?.Dispose();
    }

    /// <summary>
    /// Handles a legacy packet type
    /// </summary>
    /// <param name="data">Packet to handle</param>
    protected virtual ValueTask HandleLegacyPacket(CanData data) => default;

    /// <summary>
    /// Handles an RPDO1 message
    /// </summary>
    /// <param name="data">RPDO1 data</param>
    protected virtual ValueTask HandleRpdo1(byte[] data) => default;

    /// <summary>
    /// Handles an RPDO2 message
    /// </summary>
    /// <param name="data">RPDO2 data</param>
    protected virtual ValueTask HandleRpdo2(byte[] data) => default;

    /// <summary>
    /// Handles an RPDO3 message
    /// </summary>
    /// <param name="data">RPDO3 data</param>
    protected virtual ValueTask HandleRpdo3(byte[] data) => default;

    /// <summary>
    /// Handles an RPDO4 message
    /// </summary>
    /// <param name="data">RPDO4 data</param>
    protected virtual ValueTask HandleRpdo4(byte[] data) => default;

    /// <summary>
    /// Handles a Service Data Object read request
    /// </summary>
    /// <param name="index">SDO index</param>
    /// <param name="subindex">SDO subindex</param>
    /// <returns>Serialized SDO value</returns>
    protected virtual byte[] HandleSdoRead(int index, int subindex)
    {
        // Looks the value up through the cached metadata, which applies any multiplier and SdoType
        // conversion, then serializes it by its runtime type. Throws InvalidSdoIndexException or
        // InvalidSdoSubIndexException when no property matches.
        var value = GetSdoValue(index, subindex);
        return SerializeValue(value);
    }

    /// <summary>
    /// Handles a Service Data Object write request
    /// </summary>
    /// <param name="index">SDO index</param>
    /// <param name="subindex">SDO subindex</param>
    /// <param name="data">Data to write</param>
    protected virtual void HandleSdoWrite(int index, int subindex, byte[] data)
    {
        // DeserializeValue is passed in so the metadata can decode the bytes once it knows the
        // target SdoType or array element type.
        SetSdoValue(index, subindex, data, DeserializeValue);
    }

    /// <summary>
    /// Registers a "cyclic event", intended to make it easier to manage periopic events, where the value is one of
    /// the nodes PDOs, SDOs, OR an actual C# event.
    /// </summary>
    /// <typeparam name="T">Type of the event key</typeparam>
    /// <param name="value">Event key</param>
    /// <param name="action">Action to execute</param>
    /// <param name="period">Period in milliseconds</param>
    /// <param name="filter">Optional condition for periodic execution</param>
    protected void RegisterCyclicEvent<T>(T value, Func<Task> action, int period, Func<bool>? filter = null)
    {
        // The group key is typeof(T), not the runtime type of value, so triggers must use the same
        // T.
        var eventType = typeof(T);
        _cyclicActions.GetOrAdd(eventType, _ => new List<CyclicEvent>())
                      .Add(new CyclicEvent<T>(_timerProvider, value, action, period, filter));
    }

    /// <summary>
    /// Sends the response to a read-request SDO
    /// </summary>
    /// <param name="index">SDO index</param>
    /// <param name="subindex">SDO subindex</param>
    /// <returns>Send task</returns>
    protected ValueTask SendUnsolicitedSdoReadResponse(int index, int subindex)
    {
        // Sends a read response nobody requested, built from the current value the same way a
        // ReadRequest would be. The index is cast to short and the subindex to byte, so values
        // outside those ranges wrap. The send task is returned to the caller, not awaited here.
        var response = CanData.CreateSdoResponse(CanOpenSdoCommandSpecifiers.ReadResponse, (short)index, (byte)subindex, Address, 48, HandleSdoRead(index, subindex));
        return Parent.Send(response);
    }

    /// <summary>
    /// Starts cyclic event calls
    /// </summary>
    protected virtual async Task Start() => await _cyclicActions.Values.SelectMany(v => v).ForEachAsync(async a => await a.Start());

    /// <summary>
    /// Stops cyclic event calls
    /// </summary>
    protected virtual async Task Stop() => await _cyclicActions.Values.SelectMany(v => v).ForEachAsync(async a => await a.Stop());

    /// <summary>
    /// Executes cyclic event calls
    /// </summary>
    /// <param name="value">Event key</param>
    /// <param name="useFilter">Whether to apply the event filters</param>
    /// <typeparam name="T">Type of the event key</typeparam>
    protected async Task TriggerCyclicEvent<T>(T value, bool useFilter = false)
    {
        // No group for T means nothing was registered with that key type, so the call does
        // nothing.
        if (!_cyclicActions.TryGetValue(typeof(T), out var actions))
            return;
        // An event matches when its stored value equals the given one. When several events share
        // that key, each runs in turn in registration order.
        foreach (var action in actions.OfType<CyclicEvent<T>>().Where(n => n.Value!.Equals(value)))
        {
            // Filters are skipped by default, so a manual trigger runs the action even when the
            // timer would not.
            if (useFilter && !action.CheckFilter())
                continue;
            await action.Execute();
        }
    }

    private void BuildSdoPropertyCache()
    {
        _thisMetadata = SdoPropertyTypeMetadata.CreateFromType(GetType());
    }

    private object GetSdoValue(int index, int subindex)
    {
        return _thisMetadata.GetSdoValue(index, subindex, this);
    }
    
    private void SetSdoValue(int index, int subindex, byte[] value, Func<byte[], Type, object> deserializeProc)
    {
        _thisMetadata.SetSdoValue(index, subindex, this, value, deserializeProc);
    }

    private class SdoPropertyTypeMetadata
    {
        public static SdoPropertyTypeMetadata CreateFromType(Type type)
        {
            var props = type.GetProperties().Select(p => new Tuple<PropertyInfo, SdoAttribute?>(p, p.GetCustomAttribute<SdoAttribute>())).Where(t => t.Item2 is not null).ToArray();
            // Keys are (Index, SubIndex), and a Multiplier of 0 on the attribute means no scaling.
            // Only public properties are found, because GetProperties is called without binding
            // flags.
            var sdoProps = props.ToDictionary(t => new Tuple<int, int>(t.Item2!.Index, t.Item2.SubIndex),
                                              t => MakePropertyDelegatePair(t.Item1, t.Item2!.Multiplier == 0 ? null : t.Item2.Multiplier, t.Item2.SdoType));
            var props2 = type.GetProperties().Select(p => new Tuple<PropertyInfo, IndexedSdoAttribute?>(p, p.GetCustomAttribute<IndexedSdoAttribute>())).Where(t => t.Item2 is not null).ToArray();
            // Indexed properties are keyed by index alone; the subindex then selects an element of
            // the array they return.
            var indexedSdoProps = props2.ToDictionary(t => t.Item2!.Index, t => MakePropertyDelegatePair(t.Item1));

            var props3 = type.GetProperties().Select(p => new Tuple<PropertyInfo, MultiIndexSdoAttribute?>(p, p.GetCustomAttribute<MultiIndexSdoAttribute>())).Where(t => t.Item2 is not null).ToArray();
            // Each multi-index property covers Count consecutive indexes starting at StartIndex.
            var multiIndexSdoProperties = props3.Select(t => new Tuple<int, int, PropertyDelegatePair>(t.Item2!.StartIndex, t.Item2.Count, MakePropertyDelegatePair(t.Item1))).ToList();
            // Builds nested metadata once for each distinct array element type of the multi-index
            // properties, recursing into that element type's own SDO attributes.
            var subTypes = multiIndexSdoProperties.Select(p => p.Item3.PropertyType.GetElementType()).Distinct().Select(t => new Tuple<Type, SdoPropertyTypeMetadata>(t!, CreateFromType(t!))).ToDictionary(t => t.Item1, t => t.Item2);

            return new SdoPropertyTypeMetadata(indexedSdoProps, multiIndexSdoProperties, sdoProps, subTypes);
        }

        private static PropertyDelegatePair MakePropertyDelegatePair(PropertyInfo propertyInfo, float? multiplier = null, Type? sdoType = null)
        {
            var genericType = typeof(PropertyDelegatePair<,>);
            // The open type PropertyDelegatePair<,> is nested in a generic class, so it also
            // carries TEmulator and takes three type arguments. The reflected type becomes TParent
            // and the property type becomes TProperty, which keeps the cached delegates strongly
            // typed.
            var actualType = genericType.MakeGenericType(typeof(TEmulator), propertyInfo.ReflectedType!, propertyInfo.PropertyType);
            // FromPropertyInfo is static and is called through reflection because the closed type
            // is only known at run time.
            return (PropertyDelegatePair)actualType.GetMethod("FromPropertyInfo")!.Invoke(null, new object?[] { propertyInfo, multiplier, sdoType })!;
        }

        private SdoPropertyTypeMetadata(Dictionary<int, PropertyDelegatePair> indexedSdoProperties,
                                        List<Tuple<int, int, PropertyDelegatePair>> multiIndexSdoProperties,
                                        Dictionary<Tuple<int, int>, PropertyDelegatePair> sdoProperties,
                                        Dictionary<Type, SdoPropertyTypeMetadata> subTypeMetadata)
        {
            IndexedSdoProperties = indexedSdoProperties;
            MultiIndexSdoProperties = multiIndexSdoProperties;
            SdoProperties = sdoProperties;
            SubTypeMetadata = subTypeMetadata;
        }

        private Dictionary<int, PropertyDelegatePair> IndexedSdoProperties { get; }
        private List<Tuple<int, int, PropertyDelegatePair>> MultiIndexSdoProperties { get; }
        private Dictionary<Tuple<int, int>, PropertyDelegatePair> SdoProperties { get; }
        private Dictionary<Type, SdoPropertyTypeMetadata> SubTypeMetadata { get; }

        /// <summary>
        /// Lookup order: first the exact (index, subindex); then (0, subindex), which matches that
        /// subindex under any index; then an indexed array property, where the subindex picks the
        /// element; then a multi-index range, where the index picks an element and that element's
        /// own metadata is searched with the same index and subindex.
        /// </summary>
        public object GetSdoValue(int index, int subindex, object obj)
        {
            var key = new Tuple<int, int>(index, subindex);
            if (SdoProperties.TryGetValue(key, out var value))
                return value.Get(obj);

            var key2 = new Tuple<int, int>(0, subindex);
            if (SdoProperties.TryGetValue(key2, out value))
                return value.Get(obj);

            // A subindex past the end of the array raises IndexOutOfRangeException, which is
            // reported as InvalidSdoSubIndexException.
            try
            {
                if (IndexedSdoProperties.TryGetValue(index, out value))
                    return ((Array)value.Get(obj)).GetValue(subindex)!;
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidSdoSubIndexException(index, subindex);
            }

            // Example: with StartIndex 0x2100 and Count 4, indexes 0x2100 to 0x2103 match, and
            // 0x2102 selects element 2.
            var prop = MultiIndexSdoProperties.FirstOrDefault(t => index >= t.Item1 && index < t.Item1 + t.Item2);
            if (prop is not null)
            {
                var elements = ((Array)prop.Item3.Get(obj))!;
                var element = elements.GetValue(index - prop.Item1);
                // The nested metadata is found by the element's runtime type, which must be one of
                // the declared array element types, or the dictionary lookup throws
                // KeyNotFoundException.
                var metadata = SubTypeMetadata[element!.GetType()];
                return metadata.GetSdoValue(index, subindex, element);
            }

            // Reached only when no rule matched; ProcessPacket reports this as SdoBadParameter.
            throw new InvalidSdoIndexException(index, subindex);
        }

        /// <summary>
        /// Follows the same lookup order as GetSdoValue, and each path decodes the bytes with
        /// deserializeProc before storing them.
        /// </summary>
        public void SetSdoValue(int index, int subindex, object obj, byte[] value, Func<byte[], Type, object> deserializeProc)
        {
            var key = new Tuple<int, int>(index, subindex);
            if (SdoProperties.ContainsKey(key))
            {
                SdoProperties[key].Set(obj, deserializeProc.Invoke(value, SdoProperties[key].SdoType));
                return;
            }

            var key2 = new Tuple<int, int>(0, subindex);
            if (SdoProperties.ContainsKey(key2))
            {
                // Here the deserialize step also uses SdoType, the same as the exact-key path
                // above it.
                SdoProperties[key2].Set(obj, deserializeProc.Invoke(value, SdoProperties[key2].SdoType));
                return;
            }

            try
            {
                // Indexed arrays are decoded with the array's element type. The element is stored
                // in place inside the array the getter returned, so the property setter is not
                // called.
                if (IndexedSdoProperties.ContainsKey(index))
                {
                    ((Array)IndexedSdoProperties[index].Get(obj)).SetValue(deserializeProc.Invoke(value, IndexedSdoProperties[index].PropertyType.GetElementType()!), subindex);
                    return;
                }
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidSdoSubIndexException(index, subindex);
            }

            var prop = MultiIndexSdoProperties.FirstOrDefault(t => index >= t.Item1 && index < t.Item1 + t.Item2);
            if (prop is not null)
            {
                var elements = ((Array)prop.Item3.Get(obj))!;
                var element = elements.GetValue(index - prop.Item1);
                var metadata = SubTypeMetadata[element!.GetType()];
                // Recurses with the array element as the target object, so the nested metadata
                // writes into that element.
                metadata.SetSdoValue(index, subindex, element, value, deserializeProc);
                return;
            }

            throw new InvalidSdoIndexException(index, subindex);
        }
    }

    private abstract class PropertyDelegatePair
    {
        /// <summary>
        /// SdoType falls back to the property type when none is given, so it is never null.
        /// </summary>
        protected PropertyDelegatePair(Type propertyType, float? multiplier, Type? sdoType)
        {
            PropertyType = propertyType;
            Multiplier = multiplier;
            SdoType = sdoType ?? propertyType;
        }
        
        /// <summary>
        /// Scaling factor between the property value and its SDO value, or null when there is none.
        /// </summary>
        public float? Multiplier { get; }
        public Type PropertyType { get; }
        /// <summary>
        /// Type used on the wire: DeserializeValue decodes to it on writes, and Get converts to it
        /// on reads.
        /// </summary>
        public Type SdoType { get; }
        public abstract object Get(object obj);
        public abstract void Set(object obj, object value);
    }

    // This class allows us to cache the property getters/setters
    private class PropertyDelegatePair<TParent, TProperty> : PropertyDelegatePair
    {
        public PropertyDelegatePair(Func<TParent, TProperty> @get, Action<TParent, TProperty> @set, Type propertyType, float? multiplier, Type? sdoType) : base(propertyType, multiplier, sdoType)
        {
            _get = @get;
            _set = @set;
        }

        public static PropertyDelegatePair<TParent, TProperty> FromPropertyInfo(PropertyInfo property, float? multiplier, Type? sdoType)
        {
            // Each accessor becomes an open-instance delegate, created with a null target, that
            // takes the object as its first argument, so SDO access avoids reflection after the
            // cache is built.
            return new(ObjectExtensions.NullableFlatMap1(property.GetMethod, m => (Func<TParent, TProperty>)Delegate.CreateDelegate(typeof(Func<TParent, TProperty>), null, m)),
                       ObjectExtensions.NullableFlatMap1(property.SetMethod, m => (Action<TParent, TProperty>)Delegate.CreateDelegate(typeof(Action<TParent,TProperty>), null, m)),
                       property.PropertyType, multiplier, sdoType);
        }

        public override object Get(object obj)
        {
            // Example with Multiplier 0.5 and SdoType float: a property value of 40 reads as 20.0.
            // Without a multiplier, the raw value is only converted to SdoType, and
            // Convert.ChangeType throws when it does not fit, for example a negative int read as
            // ushort.
            object? value = _get((TParent)obj);
            if (Multiplier.HasValue)
                value = Convert.ToSingle(value) * Multiplier.Value;
            if (SdoType != null)
                value = Convert.ChangeType(value, SdoType);
            return value!;
        }

        public override void Set(object obj, object value)
        {
            // SdoType is never null, because the base constructor falls back to the property type.
            // So this conversion always runs. The multiplier is divided out as a float first, and
            // the result is then converted to the property type.
            if (Multiplier.HasValue)
                value = Convert.ToSingle(value) / Multiplier.Value;
            if (SdoType != null)
                value = Convert.ChangeType(value, typeof(TProperty));
            // Example with Multiplier 0.5: an SDO write of 20 gives 40.0, which ChangeType turns
            // into 40 for an int property, so the cast here matches TProperty.
            _set((TParent)obj, (TProperty)value);
        }

        private readonly Func<TParent, TProperty> _get;
        private readonly Action<TParent, TProperty> _set;
    }

    /// <summary>
    /// Wraps one periodic timer and its action. The timer is created in the constructor but does
    /// not run until Start.
    /// </summary>
    private abstract class CyclicEvent : IAsyncDisposable
    {
        private readonly Func<Task> _action;
        private readonly Func<bool>? _filter;
        private readonly IPeriodicTimer? _timer;

        protected CyclicEvent(ITimerProvider timerProvider, Func<Task> action, int period, Func<bool>? filter)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _filter = filter;
            // The timer calls EventCallback once per period, given in milliseconds.
            _timer = timerProvider.CreatePeriodicTimer(EventCallback, TimeSpan.FromMilliseconds(period));
        }

        public async ValueTask DisposeAsync()
        {
            if (_timer is not null)
                await _timer.DisposeAsync();
        }

        /// <summary>
        /// With no filter, the event always passes.
        /// </summary>
        public bool CheckFilter() => _filter?.Invoke() ?? true;

        public async Task Start()
        {
            // Start also runs the action once right away, without checking the filter, and awaits
            // it, so an exception from that first run propagates to SetRunState.
            await _timer!.Start();
            await Execute();
        }

        /// <summary>
        /// Stop only halts the timer; it does not cancel an action that is already running.
        /// </summary>
        public Task Stop() => _timer!.Stop();

        /// <summary>
        /// Runs the action directly and returns its task, which TriggerCyclicEvent awaits.
        /// </summary>
        internal Task Execute() => _action();

        /// <summary>
        /// Each timer tick checks the filter and starts the action without awaiting it. The empty
        /// handler discards its exceptions, and a slow action can overlap with the next tick.
        /// </summary>
        private void EventCallback(TimerEventArgs e)
        {
            if (CheckFilter())
                _action().SafeFireAndForget(_ => { });
        }
    }
    
    /// <summary>
    /// Adds the key value that TriggerCyclicEvent compares against.
    /// </summary>
    private class CyclicEvent<T> : CyclicEvent
    {
        public CyclicEvent(ITimerProvider timerProvider, T value, Func<Task> action, int period, Func<bool>? filter) : base(timerProvider, action, period, filter)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
