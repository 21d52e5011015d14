using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Listen-only CoreGraphics event tap for key down/up, run on a dedicated CFRunLoop thread.
/// macOS creates the tap only when the app holds the Input Monitoring permission; without it
/// the thread ends at once and no key events are raised.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeyboardMonitor : IDisposable
{
    private const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SystemLib = "/usr/lib/libSystem.dylib";

    private const uint kCGHIDEventTap = 0;
    private const uint kCGHeadInsertEventTap = 0;
    private const uint kCGEventTapOptionListenOnly = 1;
    private const uint kCGEventKeyDown = 10;
    private const uint kCGEventKeyUp = 11;
    private const uint kCGEventTapDisabledByTimeout = 0xFFFFFFFE;
    private const uint kCGKeyboardEventKeycode = 9;

    /// <summary>
    /// Raised on the tap thread with the CGKeyCode, true for a down (auto-repeats included), and
    /// the event time in nanoseconds since boot.
    /// </summary>
    public event Action<int, bool, long>? OnKeyEvent;

    private readonly object _lock = new();
    private readonly uint _timebaseNumer;
    private readonly uint _timebaseDenom;
    private Thread? _thread;
    private volatile bool _running;
    private nint _runLoop;
    private nint _tap;
    private EventTapCallback? _callback; // keep alive across P/Invoke

    public MacKeyboardMonitor()
    {
        mach_timebase_info(out var timebase);
        _timebaseNumer = timebase.Numer;
        _timebaseDenom = timebase.Denom;
    }

    /// <summary>
    /// Start the tap on its own background run-loop thread.
    /// </summary>
    public void Start()
    {
        if (_running)
            return;
        _running = true;

        _thread = new Thread(ThreadProc) { Name = "ELLEREL-MacKeyboardTap", IsBackground = true };
        _thread.Start();
    }

    private void ThreadProc()
    {
        _callback = OnTapEvent;
        _tap = CGEventTapCreate(kCGHIDEventTap, kCGHeadInsertEventTap, kCGEventTapOptionListenOnly,
            (1UL << (int)kCGEventKeyDown) | (1UL << (int)kCGEventKeyUp), _callback, nint.Zero);
        if (_tap == nint.Zero)
            return;

        var source = CFMachPortCreateRunLoopSource(nint.Zero, _tap, 0);
        var mode = Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(CoreFoundationLib), "kCFRunLoopDefaultMode"));
        lock (_lock)
            _runLoop = CFRunLoopGetCurrent();
        CFRunLoopAddSource(_runLoop, source, mode);
        CGEventTapEnable(_tap, true);

        // Stop wakes the loop with CFRunLoopStop; the one-second slices cover a Stop that lands
        // before the loop is entered.
        while (_running)
            CFRunLoopRunInMode(mode, 1.0, false);

        // Cleared under the lock so Stop never signals the run loop of a thread that has left.
        lock (_lock)
            _runLoop = nint.Zero;
        // Invalidating the port also removes its source from the run loop.
        CFMachPortInvalidate(_tap);
        CFRelease(source);
        CFRelease(_tap);
        _tap = nint.Zero;
    }

    private nint OnTapEvent(nint proxy, uint type, nint cgEvent, nint userInfo)
    {
        // The system switches off a tap whose callback was too slow; switch it back on.
        if (type == kCGEventTapDisabledByTimeout)
        {
            CGEventTapEnable(_tap, true);
            return cgEvent;
        }

        // CGEventGetTimestamp is documented as nanoseconds but carries mach ticks on Apple
        // silicon; the timebase converts them (it is 1/1 on Intel).
        var ticks = CGEventGetTimestamp(cgEvent);
        var timestampNs = (long)(ticks * _timebaseNumer / _timebaseDenom);
        var keyCode = (int)CGEventGetIntegerValueField(cgEvent, kCGKeyboardEventKeycode);
        OnKeyEvent?.Invoke(keyCode, type == kCGEventKeyDown, timestampNs);
        return cgEvent;
    }

    /// <summary>
    /// Stop the tap and wait briefly for its thread to end.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _running = false;
            if (_runLoop != nint.Zero)
                CFRunLoopStop(_runLoop);
        }

        // Bounded join; the background thread does not keep the process alive if it fails to exit.
        _thread?.Join(3000);
    }

    public void Dispose() => Stop();

    // ---- P/Invoke ----

    private delegate nint EventTapCallback(nint proxy, uint type, nint cgEvent, nint userInfo);

    [StructLayout(LayoutKind.Sequential)]
    private struct MachTimebaseInfo
    {
        public uint Numer;
        public uint Denom;
    }

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGEventTapCreate(uint tap, uint place, uint options, ulong eventsOfInterest, EventTapCallback callback, nint userInfo);

    [DllImport(CoreGraphicsLib)]
    private static extern void CGEventTapEnable(nint tap, [MarshalAs(UnmanagedType.U1)] bool enable);

    [DllImport(CoreGraphicsLib)]
    private static extern long CGEventGetIntegerValueField(nint cgEvent, uint field);

    [DllImport(CoreGraphicsLib)]
    private static extern ulong CGEventGetTimestamp(nint cgEvent);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFMachPortCreateRunLoopSource(nint allocator, nint port, nint order);

    [DllImport(CoreFoundationLib)]
    private static extern void CFMachPortInvalidate(nint port);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFRunLoopGetCurrent();

    [DllImport(CoreFoundationLib)]
    private static extern void CFRunLoopAddSource(nint runLoop, nint source, nint mode);

    [DllImport(CoreFoundationLib)]
    private static extern int CFRunLoopRunInMode(nint mode, double seconds, [MarshalAs(UnmanagedType.U1)] bool returnAfterSourceHandled);

    [DllImport(CoreFoundationLib)]
    private static extern void CFRunLoopStop(nint runLoop);

    [DllImport(CoreFoundationLib)]
    private static extern void CFRelease(nint cf);

    [DllImport(SystemLib)]
    private static extern int mach_timebase_info(out MachTimebaseInfo info);
}
