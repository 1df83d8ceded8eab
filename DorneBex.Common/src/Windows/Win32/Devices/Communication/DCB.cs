using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;
using Windows.Win32.Devices.Communication;

namespace Windows.Win32.Devices.Communication;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
internal unsafe struct DCB
{
    /// <summary>Length of the structure, in bytes.</summary>
    internal uint DCBlength;

    /// <summary>Baud rate at which the communications device operates.</summary>
    internal uint BaudRate;

    internal uint _bitfield;

    /// <summary>Padding; must be set to zero.</summary>
    internal ushort wReserved;

    /// <summary>Minimum number of free bytes in the input buffer before the XON character is sent.</summary>
    internal ushort XonLim;

    /// <summary>Minimum number of free bytes in the output buffer before the XOFF character is sent.</summary>
    internal ushort XoffLim;

    /// <summary>Number of bits in the bytes transmitted and received.</summary>
    internal byte ByteSize;

    /// <summary>Parity scheme to be used. This member can be one of the <see cref="DCB_PARITY"/> values.</summary>
    internal DCB_PARITY Parity;

    /// <summary>Number of stop bits to be used. This member can be one of the <see cref="DCB_STOP_BITS"/> values.</summary>
    internal DCB_STOP_BITS StopBits;

    /// <summary>Value of the XON character for both transmission and reception.</summary>
    internal CHAR XonChar;

    /// <summary>Value of the XOFF character for both transmission and reception.</summary>
    internal CHAR XoffChar;

    /// <summary>Value of the character used to replace bytes received with a parity error.</summary>
    internal CHAR ErrorChar;

    /// <summary>Value of the character used to signal the end of data.</summary>
    internal CHAR EofChar;

    /// <summary>Value of the character used to signal an event.</summary>
    internal CHAR EvtChar;

    /// <summary>Reserved; do not use.</summary>
    internal ushort wReserved1;

    /// <summary>
    /// Binary mode; no EOF check. Must be <see langword="true"/>; the Win32 API supports only this mode.
    /// </summary>
    internal bool fBinary
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (_bitfield & 0x1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 0)) | ((value ? ((uint)1) : ((uint)0)) << 0);
    }

    /// <summary>
    /// Enable parity checking. If this member is <see langword="true"/>, parity checking is performed and
    /// errors are reported.
    /// </summary>
    internal bool fParity
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 1) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 1)) | ((value ? ((uint)1) : ((uint)0)) << 1);
    }

    /// <summary>
    /// CTS output flow control. If this member is <see langword="true"/> and CTS is off, transmission stops
    /// until CTS returns to on.
    /// </summary>
    internal bool fOutxCtsFlow
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 2) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 2)) | ((value ? ((uint)1) : ((uint)0)) << 2);
    }

    /// <summary>
    /// DSR output flow control. If this member is <see langword="true"/> and DSR is off, transmission stops
    /// until DSR returns to on.
    /// </summary>
    internal bool fOutxDsrFlow
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 3) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 3)) | ((value ? ((uint)1) : ((uint)0)) << 3);
    }

    /// <summary>
    /// DTR flow control. If this member is DTR_CONTROL_DISABLE, the DTR line is set to off and left off.
    /// If set to DTR_CONTROL_ENABLE, the DTR line is set to on and left on. If set to
    /// DTR_CONTROL_HANDSHAKE, DTR handshaking is enabled.
    /// </summary>
    internal byte fDtrControl
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (byte)((_bitfield >> 4) & 0x3);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)0x3 << 4)) | ((value & 0x3u) << 4);
    }

    /// <summary>
    /// If this member is <see langword="true"/>, the driver ignores any bytes received unless the DSR
    /// line is high.
    /// </summary>
    internal bool fDsrSensitivity
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 6) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 6)) | ((value ? ((uint)1) : ((uint)0)) << 6);
    }

    /// <summary>
    /// If this member is <see langword="true"/>, transmission continues after the input buffer has come
    /// within <see cref="XoffLim"/> bytes of being full and the driver has sent the XOFF character.
    /// </summary>
    internal bool fTXContinueOnXoff
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 7) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 7)) | ((value ? ((uint)1) : ((uint)0)) << 7);
    }

    /// <summary>
    /// XON/XOFF output flow control. If this member is <see langword="true"/>, transmission stops when the
    /// XOFF character is received and resumes when the XON character is received.
    /// </summary>
    internal bool fOutX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 8) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 8)) | ((value ? ((uint)1) : ((uint)0)) << 8);
    }

    /// <summary>
    /// XON/XOFF input flow control. If this member is <see langword="true"/>, XOFF is sent when the input
    /// buffer comes within <see cref="XoffLim"/> characters of being full, and XON is sent when the input
    /// buffer comes within XonLim characters of being empty.
    /// </summary>
    internal bool fInX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 9) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 9)) | ((value ? ((uint)1) : ((uint)0)) << 9);
    }

    /// <summary>
    /// Enable error replacement. If this member is <see langword="true"/>, bytes received with parity errors
    /// are replaced with the character specified by the <see cref="ErrorChar"/> member. If this member is
    /// <see langword="false"/>, replacement is not performed.
    /// </summary>
    internal bool fErrorChar
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 10) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 10)) | ((value ? ((uint)1) : ((uint)0)) << 10);
    }

    /// <summary>If this member is <see langword="true"/>, null bytes are discarded when received.</summary>
    internal bool fNull
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 11) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 11)) | ((value ? ((uint)1) : ((uint)0)) << 11);
    }

    /// <summary>
    /// RTS flow control. If this value is <see cref="DCB_RTS_CONTROL.RTS_CONTROL_DISABLE"/>, the RTS line is
    /// set to off and left off. If set to <see cref="DCB_RTS_CONTROL.RTS_CONTROL_ENABLE"/>, the RTS line is
    /// set to on and left on. If set to <see cref="DCB_RTS_CONTROL.RTS_CONTROL_HANDSHAKE"/>, enables RTS
    /// handshaking. The driver raises the RTS line when the "type-ahead" (input) buffer is less than one-half
    /// full and lowers the RTS line when the buffer is more than three-quarters full. If set to
    /// <see cref="DCB_RTS_CONTROL.RTS_CONTROL_TOGGLE"/>, specifies that the RTS line will be high if bytes
    /// are available for transmission. After all buffered bytes have been sent, the RTS line will be low.
    /// </summary>
    internal byte fRtsControl
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (byte)((_bitfield >> 12) & 0x3);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)0x3 << 12)) | ((value & 0x3u) << 12);
    }

    /// <summary>
    /// If this member is <see langword="true"/>, the driver terminates all read and write operations with an
    /// error status if an error occurs. The driver will not accept any further communications operations
    /// until the application has acknowledged the error by calling the ClearCommError function.
    /// </summary>
    internal bool fAbortOnError
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 14) & 1) != 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 14)) | ((value ? ((uint)1) : ((uint)0)) << 14);
    }

    /// <summary>Reserved; do not use.</summary>
    internal uint fDummy2
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (_bitfield >> 15) & 0x1FFFF;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)0x1FFFF << 15)) | ((value & 0x1FFFF) << 15);
    }
}
