using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.Devices.Communication;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.228+ace19d4827.RR")]
internal unsafe struct COMSTAT
{
    internal uint _bitfield;

    internal uint cbInQue;

    internal uint cbOutQue;

    public bool CtsHold => (_bitfield & 0x1) != 0;

    public bool DsrHold => (_bitfield & 0x2) != 0;

    public bool RlsdHold => (_bitfield & 0x4) != 0;

    internal bool fCtsHold
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 0) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 0)) | ((value ? (uint)1 : (uint)0) << 0);
    }

    internal bool fDsrHold
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 1) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 1)) | ((value ? (uint)1 : (uint)0) << 1);
    }

    internal bool fRlsdHold
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 2) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 2)) | ((value ? (uint)1 : (uint)0) << 2);
    }

    internal bool fXoffHold
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 3) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 3)) | ((value ? (uint)1 : (uint)0) << 3);
    }

    internal bool fXoffSent
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 4) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 4)) | ((value ? (uint)1 : (uint)0) << 4);
    }

    internal bool fEof
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 5) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 5)) | ((value ? (uint)1 : (uint)0) << 5);
    }

    internal bool fTxim
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => ((_bitfield >> 6) & 1) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)1 << 6)) | ((value ? (uint)1 : (uint)0) << 6);
    }

    internal uint fReserved
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (_bitfield >> 7) & 0x1FFFFFF;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _bitfield = (_bitfield & ~((uint)0x1FFFFFF << 7)) | ((value & 0x1FFFFFF) << 7);
    }
}
