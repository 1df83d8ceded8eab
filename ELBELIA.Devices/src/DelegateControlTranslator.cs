/*
 * Implements IControlTranslator by passing each byte array to one of two supplied functions, one
 * for commands and one for replies, each yielding one control byte.
 */
#nullable enable

using System;

namespace ELBELIA.Devices;

public class DelegateControlTranslator : IControlTranslator
{
    private readonly Func<byte[], byte> _commandFunc;
    private readonly Func<byte[], byte> _replyFunc;

    public DelegateControlTranslator(Func<byte[], byte> commandFunc, Func<byte[], byte> replyFunc)
    {
        // Null delegates are rejected here, so both Invoke calls can skip null checks.
        _commandFunc = commandFunc ?? throw new ArgumentNullException(nameof(commandFunc));
        _replyFunc = replyFunc ?? throw new ArgumentNullException(nameof(replyFunc));
    }

    public byte GetControlFromCommand(byte[] data) => _commandFunc.Invoke(data);

    public byte GetControlFromReply(byte[] data) => _replyFunc.Invoke(data);
}
