using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Installs the WH_KEYBOARD_LL and WH_MOUSE_LL hooks and registers raw mouse input on a
/// message-only window, all on one dedicated message-pump thread, and feeds every key, button,
/// wheel and raw motion packet to an <see cref="InputDerivation"/> in arrival order. Events are
/// stamped with the Stopwatch clock, in milliseconds, when the thread receives them. A focus gate
/// passes them on only while the game window is the foreground window.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LowLevelInputHooks : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const uint LLKHF_INJECTED = 0x10;
    private const uint LLKHF_UP = 0x80;
    private const uint LLMHF_INJECTED = 0x01;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIM_TYPEMOUSE = 0;
    private const uint RIDEV_REMOVE = 0x01;
    private const uint RIDEV_INPUTSINK = 0x100;
    private const ushort MOUSE_MOVE_ABSOLUTE = 0x01;
    private static readonly nint HWND_MESSAGE = -3;

    private readonly InputDerivation _derivation;
    // Raw-input device handles numbered in order of first motion; handle 0 is injected motion.
    private readonly Dictionary<nint, int> _devices = new();

    private Thread? _thread;
    private volatile uint _threadId;
    private volatile bool _running;
    private readonly ManualResetEventSlim _threadReady = new(false);
    /// <summary>
    /// Stored in fields so the delegates are not collected while native code holds their function
    /// pointers.
    /// </summary>
    private HookProc? _keyboardProc;
    private HookProc? _mouseProc;
    // The foreground window at the last gate check and whether it was the game window; the game
    // window is looked up again only when the foreground changes.
    private nint _lastForeground;
    private bool _foregroundIsGame;
    // The program that held the foreground at the last gate check, for the drop breakdown.
    private string _foregroundProgram = "";

    public InputMonitorDiagnostics Diagnostics { get; } = new();

    /// <summary>Why raw mouse motion could not be registered; null when it was.</summary>
    public string? MotionStartError { get; private set; }

    /// <summary>Raw motion packets the focus gate dropped.</summary>
    public long MotionPacketsUnfocused { get; private set; }

    public LowLevelInputHooks(InputDerivation derivation) => _derivation = derivation;

    public void Start()
    {
        if (_running)
            return;
        _running = true;

        _thread = new Thread(ThreadProc) { Name = "ELLEREL-InputHooks", IsBackground = true };
        _thread.Start();
    }

    private void ThreadProc()
    {
        // Published first so Dispose can post WM_QUIT. Low-level hooks call back on the thread that
        // installed them while it waits in GetMessage.
        _threadId = GetCurrentThreadId();
        _threadReady.Set();

        var module = GetModuleHandle(null);
        _keyboardProc = KeyboardProc;
        _mouseProc = MouseProc;
        var keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        if (keyboardHook == nint.Zero)
            Diagnostics.HookInstallError = $"WH_KEYBOARD_LL: LastError={Marshal.GetLastWin32Error()}";
        var mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
        if (mouseHook == nint.Zero)
            Diagnostics.HookInstallError = $"WH_MOUSE_LL: LastError={Marshal.GetLastWin32Error()}";
        Diagnostics.KeyboardHookInstalled = keyboardHook != nint.Zero;
        Diagnostics.MouseHookInstalled = mouseHook != nint.Zero;

        // "Message" is the system class for message-only windows; WM_INPUT is posted to this
        // thread's queue, so no window procedure of our own is needed.
        var window = CreateWindowEx(0, "Message", null, 0, 0, 0, 0, 0, HWND_MESSAGE, 0, 0, 0);
        if (window == nint.Zero)
            MotionStartError = $"CreateWindowEx: LastError={Marshal.GetLastWin32Error()}";
        else if (!RegisterRawInputDevices([new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 2, dwFlags = RIDEV_INPUTSINK, hwndTarget = window }],
                     1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            MotionStartError = $"RegisterRawInputDevices: LastError={Marshal.GetLastWin32Error()}";

        try
        {
            // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop.
            while (_running && GetMessage(out var msg, 0, 0, 0) > 0)
            {
                if (msg.message == WM_INPUT)
                    ReadRawInput(msg.lParam);
                // DefWindowProc frees the raw input buffer.
                DispatchMessage(ref msg);
            }
        }
        finally
        {
            // Removed on the same thread that installed them.
            if (keyboardHook != nint.Zero) UnhookWindowsHookEx(keyboardHook);
            if (mouseHook != nint.Zero) UnhookWindowsHookEx(mouseHook);
            if (window != nint.Zero)
            {
                RegisterRawInputDevices([new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 2, dwFlags = RIDEV_REMOVE }],
                    1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
                DestroyWindow(window);
            }
        }
    }

    private static double NowMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// The focus gate: whether the foreground window is the game window, by the same rule as
    /// <see cref="ForegroundEventHook"/>. No foreground window (during a switch) is not the game.
    /// </summary>
    private bool GameHasFocus()
    {
        var foreground = GetForegroundWindow();
        if (foreground != _lastForeground)
        {
            _lastForeground = foreground;
            _foregroundIsGame = foreground != nint.Zero && foreground == DxgiCapture.FindGameWindow();
            GetWindowThreadProcessId(foreground, out var pid);
            _foregroundProgram = !_foregroundIsGame && ProcessNameResolver.TryResolvePath(pid, out var path) == ProcessNameResolver.Status.Ok
                ? Path.GetFileName(path) : "unknown";
        }
        return _foregroundIsGame;
    }

    /// <summary>Counts a callback the gate rejected, under the program that had the foreground.</summary>
    private void CountGateDrop()
    {
        Diagnostics.GateDropped++;
        var paths = Diagnostics.GateDropForegroundPaths ??= new();
        paths[_foregroundProgram] = paths.GetValueOrDefault(_foregroundProgram) + 1;
    }

    private nint KeyboardProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var ticks = Stopwatch.GetTimestamp();
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            Diagnostics.RawCallbacksPreGate++;
            if (!GameHasFocus())
                CountGateDrop();
            else
                _derivation.OnKey((int)info.vkCode, (info.flags & LLKHF_UP) == 0, ticks, NowMs(ticks), (info.flags & LLKHF_INJECTED) != 0);
        }
        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    private nint MouseProc(int nCode, nint wParam, nint lParam)
    {
        // Messages without a MouseEventType (X buttons, horizontal wheel) pass through unrecorded.
        MouseEventType? type = (uint)wParam switch
        {
            0x0200 => MouseEventType.Move,
            0x0201 => MouseEventType.LeftDown,
            0x0202 => MouseEventType.LeftUp,
            0x0204 => MouseEventType.RightDown,
            0x0205 => MouseEventType.RightUp,
            0x0207 => MouseEventType.MiddleDown,
            0x0208 => MouseEventType.MiddleUp,
            0x020A => MouseEventType.Wheel,
            _ => null,
        };
        if (nCode >= 0 && type is { } t)
        {
            var ms = NowMs(Stopwatch.GetTimestamp());
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            Diagnostics.RawCallbacksPreGate++;
            if (!GameHasFocus())
                CountGateDrop();
            else
                _derivation.OnMouse(new MouseEvent
                {
                    TimestampMs = ms,
                    Type = t,
                    X = info.ptX,
                    Y = info.ptY,
                    // The wheel delta is the signed high word, e.g. 120 for one notch away from the user.
                    WheelDelta = t == MouseEventType.Wheel ? (short)(info.mouseData >> 16) : 0,
                    Injected = (info.flags & LLMHF_INJECTED) != 0,
                });
        }
        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    /// <summary>
    /// Relative motion only: absolute packets (tablets, remote sessions) carry positions, and
    /// button-only packets carry no motion.
    /// </summary>
    private void ReadRawInput(nint handle)
    {
        var size = (uint)Marshal.SizeOf<RAWINPUT>();
        if (GetRawInputData(handle, RID_INPUT, out var raw, ref size, (uint)Marshal.SizeOf<RAWINPUTHEADER>()) == uint.MaxValue
            || raw.header.dwType != RIM_TYPEMOUSE
            || (raw.mouse.usFlags & MOUSE_MOVE_ABSOLUTE) != 0
            || (raw.mouse.lLastX == 0 && raw.mouse.lLastY == 0))
            return;
        // Gated before numbering, so devices are numbered 1, 2, ... by their first recorded motion.
        if (!GameHasFocus())
        {
            MotionPacketsUnfocused++;
            return;
        }
        if (!_devices.TryGetValue(raw.header.hDevice, out var index))
            _devices[raw.header.hDevice] = index = _devices.Count + 1;
        _derivation.OnMotion(index, raw.mouse.lLastX, raw.mouse.lLastY, NowMs(Stopwatch.GetTimestamp()));
    }

    public void Dispose()
    {
        if (!_running)
            return;
        _running = false;

        // Wait briefly for the hook-thread Id to be published before PostThreadMessage.
        _threadReady.Wait(500);

        var tid = _threadId;
        if (tid != 0)
            PostThreadMessage(tid, WM_QUIT, 0, 0);

        // Bounded join; the background thread does not keep the process alive if it fails to exit.
        _thread?.Join(3000);
        _threadReady.Dispose();
    }

    // ---- P/Invoke ----

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int ptX;
        public int ptY;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public nint hDevice;
        public nint wParam;
    }

    /// <summary>The button union (usButtonFlags/usButtonData) is read as one ulButtons field.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWMOUSE
    {
        public ushort usFlags;
        public uint ulButtons;
        public uint ulRawButtons;
        public int lLastX;
        public int lLastY;
        public uint ulExtraInformation;
    }

    /// <summary>Only the mouse arm of the RAWINPUT union: raw input is registered for the mouse alone.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUT
    {
        public RAWINPUTHEADER header;
        public RAWMOUSE mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string? lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint hRawInput, uint uiCommand, out RAWINPUT pData, ref uint pcbSize, uint cbSizeHeader);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
