using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Finds the game window in the CoreGraphics window list and copies its pixels as BGRA.
/// macOS returns window contents only when the app holds the Screen Recording permission.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacScreenCapture
{
    private const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>Owner name the window list reports for the Half-Life process.</summary>
    private const string GameOwnerName = "hl_osx";

    private const uint kCGWindowListOptionOnScreenOnly = 1 << 0;
    private const uint kCGWindowListOptionIncludingWindow = 1 << 3;
    private const uint kCGWindowListExcludeDesktopElements = 1 << 4;
    private const uint kCGWindowImageBoundsIgnoreFraming = 1 << 0;
    private const uint kCGNullWindowID = 0;
    private const nint kCFNumberSInt32Type = 3;
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    // Window-list dictionary keys, exported by CoreGraphics as CFStringRef globals.
    private static readonly nint CoreGraphicsHandle = NativeLibrary.Load(CoreGraphicsLib);
    private static readonly nint OwnerNameKey = Export("kCGWindowOwnerName");
    private static readonly nint NumberKey = Export("kCGWindowNumber");
    private static readonly nint BoundsKey = Export("kCGWindowBounds");

    private static nint Export(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreGraphicsHandle, name));

    /// <summary>
    /// Window number of the largest on-screen window owned by the game; throws when the game has
    /// no window on screen.
    /// </summary>
    public static uint FindGameWindow()
    {
        var list = CGWindowListCopyWindowInfo(kCGWindowListOptionOnScreenOnly | kCGWindowListExcludeDesktopElements, kCGNullWindowID);
        if (list == nint.Zero)
            throw new InvalidOperationException("Window list unavailable.");
        var gameName = CFStringCreateWithCString(nint.Zero, GameOwnerName, kCFStringEncodingUTF8);
        try
        {
            uint best = 0;
            double bestArea = 0;
            for (nint i = 0, n = CFArrayGetCount(list); i < n; i++)
            {
                var info = CFArrayGetValueAtIndex(list, i);
                var owner = CFDictionaryGetValue(info, OwnerNameKey);
                if (owner == nint.Zero || !CFEqual(owner, gameName))
                    continue;

                // Ties keep the first window listed (front-most first).
                CGRectMakeWithDictionaryRepresentation(CFDictionaryGetValue(info, BoundsKey), out var bounds);
                var area = bounds.Width * bounds.Height;
                if (area <= bestArea)
                    continue;
                CFNumberGetValue(CFDictionaryGetValue(info, NumberKey), kCFNumberSInt32Type, out int number);
                bestArea = area;
                best = (uint)number;
            }
            return best != 0 ? best : throw new InvalidOperationException("Game window not on screen.");
        }
        finally
        {
            CFRelease(gameName);
            CFRelease(list);
        }
    }

    /// <summary>
    /// Image of the window without its shadow, as tightly packed BGRA rows at the display's pixel
    /// size; (null, 0, 0) when no image comes back, e.g. the window has closed.
    /// </summary>
    public static (byte[]? bgra, int w, int h) CaptureWindow(uint windowId)
    {
        var image = CGWindowListCreateImage(CGRect.Null, kCGWindowListOptionIncludingWindow, windowId, kCGWindowImageBoundsIgnoreFraming);
        if (image == nint.Zero)
            return (null, 0, 0);

        var data = nint.Zero;
        try
        {
            int w = (int)CGImageGetWidth(image);
            int h = (int)CGImageGetHeight(image);
            int stride = (int)CGImageGetBytesPerRow(image);
            data = CGDataProviderCopyData(CGImageGetDataProvider(image));
            var src = CFDataGetBytePtr(data);

            // Window images are 32-bit premultiplied-first little-endian, i.e. BGRA in memory;
            // rows may be padded past w*4, so they are copied one by one.
            var bgra = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                Marshal.Copy(src + y * stride, bgra, y * w * 4, w * 4);
            return (bgra, w, h);
        }
        finally
        {
            if (data != nint.Zero)
                CFRelease(data);
            CFRelease(image);
        }
    }

    // ---- P/Invoke ----

    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        /// <summary>CGRectNull: asks for the bounds of the listed windows.</summary>
        public static readonly CGRect Null = new() { X = double.PositiveInfinity, Y = double.PositiveInfinity };
    }

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGWindowListCreateImage(CGRect screenBounds, uint listOption, uint windowId, uint imageOption);

    [DllImport(CoreGraphicsLib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CGRectMakeWithDictionaryRepresentation(nint dict, out CGRect rect);

    [DllImport(CoreGraphicsLib)]
    private static extern nuint CGImageGetWidth(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern nuint CGImageGetHeight(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern nuint CGImageGetBytesPerRow(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGImageGetDataProvider(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGDataProviderCopyData(nint provider);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDictionaryGetValue(nint dict, nint key);

    [DllImport(CoreFoundationLib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFNumberGetValue(nint number, nint type, out int value);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string cStr, uint encoding);

    [DllImport(CoreFoundationLib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFEqual(nint cf1, nint cf2);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport(CoreFoundationLib)]
    private static extern void CFRelease(nint cf);
}
