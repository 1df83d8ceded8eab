// Stand-in for SharpHook's EventSimulator: presses keys and types text into the focused window through Windows SendInput.
using System.Runtime.InteropServices;
using SharpHook.Native;

namespace SharpHook;

public class EventSimulator
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;

    public UioHookResult SimulateKeyPress(KeyCode keyCode)
    {
        // Sends a press and then a release of the key, whereas the library's SimulateKeyPress only
        // presses it and leaves releasing to SimulateKeyRelease.
        return Send([Key((ushort)keyCode, 0, 0), Key((ushort)keyCode, 0, KeyEventKeyUp)]);
    }

    public UioHookResult SimulateTextEntry(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var inputs = new List<Input>(text.Length * 2);
        foreach (char c in text)
        {
            inputs.Add(Key(0, c, KeyEventUnicode));
            inputs.Add(Key(0, c, KeyEventUnicode | KeyEventKeyUp));
        }
        return Send(inputs.ToArray());
    }

    private static Input Key(ushort virtualKey, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, Keyboard = new KeyboardInput { VirtualKey = virtualKey, Scan = scan, Flags = flags } };

    private static UioHookResult Send(Input[] inputs)
    {
        // Windows only here; the library also simulates input on macOS and Linux.
        if (!OperatingSystem.IsWindows())
        {
            return UioHookResult.ErrorUnsupportedPlatform;
        }
        if (inputs.Length == 0)
        {
            return UioHookResult.Success;
        }
        uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        return sent == inputs.Length ? UioHookResult.Success : UioHookResult.Failure;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public KeyboardInput Keyboard;
    }

    // Sized as the largest member of the native INPUT union (the mouse input) so SendInput accepts the structure size.
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
        private readonly uint _padding1;
        private readonly uint _padding2;
    }
}
