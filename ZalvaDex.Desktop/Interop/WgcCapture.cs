using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Windows Graphics Capture of the game window (Valve001 class) or of the monitor it is on,
/// through raw WinRT/COM vtables over a D3D11 device. Frames come from a free-threaded frame pool
/// and are copied through a staging texture into a 32bpp bitmap. Not thread-safe: the caller
/// serializes every call (ScreenshotService holds its capture lock).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WgcCapture : IDisposable
{
    // COM / WinRT interface IIDs
    private static Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static Guid IID_IDirect3DDevice = new("a37624ab-8d5f-4650-9d3e-9eae3d9bc670");
    private static Guid IID_IDirect3DDxgiInterfaceAccess = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");
    private static Guid IID_IGraphicsCaptureItemInterop = new("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
    private static Guid IID_IGraphicsCaptureItem = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    private static Guid IID_IDirect3D11CaptureFramePoolStatics2 = new("589b103f-6bbc-5df5-a991-02e28b3b66d5");
    private static Guid IID_IGraphicsCaptureSession2 = new("2c39ae40-7d2e-5044-804e-8b6799d4cf9e");
    private static Guid IID_IClosable = new("30d5a829-7fa4-4026-83bb-d75bae4ea99e");

    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20; // required by WGC
    private const uint D3D11_SDK_VERSION = 7;
    private const uint D3D11_USAGE_STAGING = 3;
    private const uint D3D11_CPU_ACCESS_READ = 0x20000;
    private const uint D3D11_MAP_READ = 1;
    private const int DirectXPixelFormat_B8G8R8A8UIntNormalized = 87;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>Two buffers: one held while copying, one free for the next frame.</summary>
    private const int FrameBuffers = 2;
    /// <summary>How long CaptureFrame waits for a frame newer than the ones already pooled.</summary>
    private const int FreshFrameWaitMs = 100;

    private readonly bool _captureMonitor;
    private nint _device;
    private nint _context;
    private nint _winrtDevice;
    private nint _item;
    private nint _pool;
    private nint _session;
    private nint _monitor;
    private bool _initialized;
    private bool _suspended;
    private bool _cursorCapture = true; // WGC's own default
    private bool _disposed;

    /// <summary>Size of the captured item (window or monitor) when the session was created.</summary>
    public (int Width, int Height) ItemSize { get; private set; }

    /// <summary>Virtual-screen top-left of the captured monitor (monitor capture only).</summary>
    public (int X, int Y) MonitorOrigin { get; private set; }

    /// <param name="captureMonitor">true: capture the monitor the game window is on; false: the
    /// game window itself.</param>
    public WgcCapture(bool captureMonitor)
    {
        _captureMonitor = captureMonitor;
    }

    /// <summary>
    /// Create the device, capture item, frame pool and session and start capturing. Returns false
    /// when the game window is missing, the session is suspended, or any step fails.
    /// </summary>
    public bool Initialize()
    {
        if (_initialized) return true;
        if (_suspended || _disposed) return false;

        nint dxgiDevice = 0, inspectable = 0, interop = 0, statics = 0;
        try
        {
            var hwnd = DxgiCapture.FindGameWindow();
            if (hwnd == nint.Zero) return false;

            Marshal.ThrowExceptionForHR(D3D11CreateDevice(
                0, D3D_DRIVER_TYPE_HARDWARE, 0, D3D11_CREATE_DEVICE_BGRA_SUPPORT, 0, 0,
                D3D11_SDK_VERSION, out _device, out _, out _context));
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(_device, in IID_IDXGIDevice, out dxgiDevice));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out inspectable));
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(inspectable, in IID_IDirect3DDevice, out _winrtDevice));

            // IGraphicsCaptureItemInterop: CreateForWindow = slot 3, CreateForMonitor = slot 4.
            interop = GetActivationFactory("Windows.Graphics.Capture.GraphicsCaptureItem", ref IID_IGraphicsCaptureItemInterop);
            nint target = hwnd;
            if (_captureMonitor)
            {
                _monitor = target = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (!GetMonitorInfoW(_monitor, ref info)) return Fail();
                MonitorOrigin = (info.rcMonitor.Left, info.rcMonitor.Top);
            }
            Marshal.ThrowExceptionForHR(Vtbl<CreateItemDelegate>(interop, _captureMonitor ? 4 : 3)(
                interop, target, ref IID_IGraphicsCaptureItem, out _item));

            // IGraphicsCaptureItem::get_Size = slot 7.
            Marshal.ThrowExceptionForHR(Vtbl<GetSizeDelegate>(_item, 7)(_item, out var size));
            ItemSize = (size.Width, size.Height);

            // IDirect3D11CaptureFramePoolStatics2::CreateFreeThreaded = slot 6; the free-threaded
            // pool needs no DispatcherQueue on the calling thread.
            statics = GetActivationFactory("Windows.Graphics.Capture.Direct3D11CaptureFramePool", ref IID_IDirect3D11CaptureFramePoolStatics2);
            Marshal.ThrowExceptionForHR(Vtbl<CreateFreeThreadedDelegate>(statics, 6)(
                statics, _winrtDevice, DirectXPixelFormat_B8G8R8A8UIntNormalized, FrameBuffers, size, out _pool));

            // IDirect3D11CaptureFramePool::CreateCaptureSession = slot 10;
            // IGraphicsCaptureSession::StartCapture = slot 6.
            Marshal.ThrowExceptionForHR(Vtbl<CreateSessionDelegate>(_pool, 10)(_pool, _item, out _session));
            ApplyCursorCapture();
            Marshal.ThrowExceptionForHR(Vtbl<NoArgDelegate>(_session, 6)(_session));

            _initialized = true;
            return true;
        }
        catch
        {
            return Fail();
        }
        finally
        {
            Release(dxgiDevice);
            Release(inspectable);
            Release(interop);
            Release(statics);
        }

        bool Fail()
        {
            ReleaseAll();
            return false;
        }
    }

    /// <summary>Tear the session down and build it again for the current game window.</summary>
    public bool Reinitialize()
    {
        ReleaseAll();
        return Initialize();
    }

    /// <summary>
    /// Newest frame of the item as a full-size bitmap, or null with WgcNotInitialized (no live
    /// session) or WgcSourceMissing (the source delivered no frame, or reading it failed).
    /// </summary>
    public Bitmap? CaptureFrame(out CaptureNullReason nullReason)
    {
        if (!_initialized || _disposed)
        {
            nullReason = CaptureNullReason.WgcNotInitialized;
            return null;
        }

        nint frame = 0;
        try
        {
            // Pooled frames were captured any time since the last call: keep only the newest, then
            // give the source FreshFrameWaitMs to deliver one captured now.
            frame = TakeNewestFrame();
            long deadline = Environment.TickCount64 + FreshFrameWaitMs;
            nint fresh;
            while ((fresh = TakeNewestFrame()) == nint.Zero && Environment.TickCount64 < deadline)
                Thread.Sleep(5);
            if (fresh != nint.Zero)
            {
                CloseAndRelease(frame);
                frame = fresh;
            }

            var bitmap = frame == nint.Zero ? null : CopyFrameToBitmap(frame);
            nullReason = bitmap is null ? CaptureNullReason.WgcSourceMissing : CaptureNullReason.None;
            return bitmap;
        }
        catch
        {
            nullReason = CaptureNullReason.WgcSourceMissing;
            return null;
        }
        finally
        {
            CloseAndRelease(frame);
        }
    }

    /// <summary>Stop capturing and refuse Initialize until Resume.</summary>
    public void Suspend()
    {
        _suspended = true;
        ReleaseAll();
    }

    /// <summary>Allow Initialize again; the caller restarts the session.</summary>
    public void Resume() => _suspended = false;

    /// <summary>Show or hide the cursor in captured frames, now and for later sessions.</summary>
    public void SetCursorCapture(bool enabled)
    {
        _cursorCapture = enabled;
        if (_session != nint.Zero) ApplyCursorCapture();
    }

    /// <summary>True while the game window is still on the monitor this session captures.</summary>
    public bool MonitorStillMatchesGameWindow()
    {
        var hwnd = DxgiCapture.FindGameWindow();
        return hwnd != nint.Zero && MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST) == _monitor;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReleaseAll();
    }

    /// <summary>Drain the pool (TryGetNextFrame = slot 7), closing all but the newest frame.</summary>
    private nint TakeNewestFrame()
    {
        nint newest = 0;
        while (Vtbl<GetPtrDelegate>(_pool, 7)(_pool, out var next) >= 0 && next != nint.Zero)
        {
            CloseAndRelease(newest);
            newest = next;
        }
        return newest;
    }

    private unsafe Bitmap? CopyFrameToBitmap(nint frame)
    {
        nint surface = 0, access = 0, texture = 0, staging = 0;
        try
        {
            // IDirect3D11CaptureFrame: get_Surface = slot 6, get_ContentSize = slot 8;
            // IDirect3DDxgiInterfaceAccess::GetInterface = slot 3.
            Marshal.ThrowExceptionForHR(Vtbl<GetPtrDelegate>(frame, 6)(frame, out surface));
            Marshal.ThrowExceptionForHR(Vtbl<GetSizeDelegate>(frame, 8)(frame, out var content));
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(surface, in IID_IDirect3DDxgiInterfaceAccess, out access));
            Marshal.ThrowExceptionForHR(Vtbl<GetInterfaceDelegate>(access, 3)(access, ref IID_ID3D11Texture2D, out texture));

            var desc = new D3D11_TEXTURE2D_DESC();
            D3D11VtableHelpers.ID3D11Texture2D_GetDesc(texture, ref desc);
            // The pool texture keeps the session's size; a shrunken window fills only its top-left.
            int width = Math.Min((int)desc.Width, content.Width);
            int height = Math.Min((int)desc.Height, content.Height);
            if (width <= 0 || height <= 0) return null;

            desc.Usage = D3D11_USAGE_STAGING;
            desc.BindFlags = 0;
            desc.CPUAccessFlags = D3D11_CPU_ACCESS_READ;
            desc.MiscFlags = 0;
            Marshal.ThrowExceptionForHR(D3D11VtableHelpers.ID3D11Device_CreateTexture2D(_device, ref desc, 0, out staging));
            D3D11VtableHelpers.ID3D11DeviceContext_CopyResource(_context, staging, texture);

            var mapped = new D3D11_MAPPED_SUBRESOURCE();
            Marshal.ThrowExceptionForHR(D3D11VtableHelpers.ID3D11DeviceContext_Map(_context, staging, 0, D3D11_MAP_READ, 0, ref mapped));
            try
            {
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // Rows are RowPitch apart in the texture and Stride apart in the bitmap.
                for (int y = 0; y < height; y++)
                {
                    Buffer.MemoryCopy(
                        (byte*)mapped.pData + (long)y * mapped.RowPitch,
                        (byte*)data.Scan0 + (long)y * data.Stride,
                        data.Stride, width * 4L);
                }
                bitmap.UnlockBits(data);
                return bitmap;
            }
            finally
            {
                D3D11VtableHelpers.ID3D11DeviceContext_Unmap(_context, staging, 0);
            }
        }
        finally
        {
            Release(staging);
            Release(texture);
            Release(access);
            Release(surface);
        }
    }

    /// <summary>IGraphicsCaptureSession2::put_IsCursorCaptureEnabled = slot 7 (Windows 10 2004+;
    /// older systems always draw the cursor).</summary>
    private void ApplyCursorCapture()
    {
        if (Marshal.QueryInterface(_session, in IID_IGraphicsCaptureSession2, out var session2) < 0) return;
        try { Vtbl<PutBoolDelegate>(session2, 7)(session2, _cursorCapture ? (byte)1 : (byte)0); }
        finally { Marshal.Release(session2); }
    }

    private void ReleaseAll()
    {
        // Session before pool, pool before item and device; each field is zeroed so a second call
        // is a no-op.
        CloseAndRelease(_session); _session = 0;
        CloseAndRelease(_pool); _pool = 0;
        Release(_item); _item = 0;
        Release(_winrtDevice); _winrtDevice = 0;
        Release(_context); _context = 0;
        Release(_device); _device = 0;
        _monitor = 0;
        _initialized = false;
    }

    /// <summary>IClosable::Close (slot 6) then Release: frames go back to the pool and sessions stop
    /// at once rather than whenever the last reference goes.</summary>
    private static void CloseAndRelease(nint obj)
    {
        if (obj == nint.Zero) return;
        if (Marshal.QueryInterface(obj, in IID_IClosable, out var closable) >= 0)
        {
            Vtbl<NoArgDelegate>(closable, 6)(closable);
            Marshal.Release(closable);
        }
        Marshal.Release(obj);
    }

    private static void Release(nint comPtr)
    {
        if (comPtr != nint.Zero)
            Marshal.Release(comPtr);
    }

    private static nint GetActivationFactory(string className, ref Guid iid)
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString(className, (uint)className.Length, out var hstring));
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hstring, ref iid, out var factory));
            return factory;
        }
        finally
        {
            WindowsDeleteString(hstring);
        }
    }

    /// <summary>Delegate for vtable slot <paramref name="slot"/> of a COM object.</summary>
    private static T Vtbl<T>(nint comObj, int slot) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObj), slot * IntPtr.Size));

    // ---- P/Invoke ----

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint pAdapter, int DriverType, nint Software, uint Flags, nint pFeatureLevels, uint FeatureLevels, uint SDKVersion, out nint ppDevice, out int pFeatureLevel, out nint ppImmediateContext);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, uint length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFO lpmi);

    // ---- Delegates ----
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int NoArgDelegate(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetPtrDelegate(nint self, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetSizeDelegate(nint self, out SizeInt32 value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PutBoolDelegate(nint self, byte value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetInterfaceDelegate(nint self, ref Guid iid, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateItemDelegate(nint self, nint handle, ref Guid iid, out nint item);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateFreeThreadedDelegate(nint self, nint device, int pixelFormat, int numberOfBuffers, SizeInt32 size, out nint pool);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateSessionDelegate(nint self, nint item, out nint session);

    [StructLayout(LayoutKind.Sequential)]
    private struct SizeInt32
    {
        public int Width, Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
