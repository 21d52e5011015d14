using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Captures the primary display using the DXGI Desktop Duplication API and
/// crops frames to the game window (Valve001 class, or the largest visible
/// window of the hl process). PrintWindow and GDI screen-copy rungs are
/// available separately through CaptureFallbackRung().
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DxgiCapture : IDisposable
{
    // COM interface IIDs
    private static Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    /// <summary>
    /// The vtable slot offsets used below assume these interfaces; QueryInterface with these IIDs
    /// is what makes those slot indices valid for the returned pointers.
    /// </summary>
    private static Guid IID_IDXGIOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    private static Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    // State
    private nint _device;
    private nint _context;
    private nint _duplication;
    private int _width;
    private int _height;
    private bool _initialized;

    /// <summary>
    /// Guards _device, _context, _duplication and _initialized; CaptureFrame, Reinitialize and
    /// Dispose all take it, so a frame copy never races a release.
    /// </summary>
    private readonly object _comLock = new();
    /// <summary>
    /// MinValue means a re-init may be tried at once; otherwise no attempt is made before this UTC
    /// time.
    /// </summary>
    private DateTime _nextReinitAttempt = DateTime.MinValue;

    /// <summary>
    /// Volatile so the unlocked early exit in CaptureFrame sees a Dispose from another thread; the
    /// check is repeated under the lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>Reusable BGRA row scratch buffer, sized to the widest row copied * 4.</summary>
    private byte[]? _rowBuffer;

    /// <summary>Backoff between DuplicateOutput re-init attempts.</summary>
    private const int ReinitBackoffMs = 500;

    // ---- Full-frame reuse (unchanged LastPresentTime) ----

    private long _lastPresentTime;

    /// <summary>
    /// DuplicateOutput interfaces become invalid on mode changes, secure desktop or full-screen
    /// switches; this code triggers a full rebuild of device, context and duplication.
    /// </summary>
    private const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);
    /// <summary>
    /// Not a failure: no new frame arrived within the AcquireNextFrame timeout, so the duplication
    /// is kept.
    /// </summary>
    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);

    /// <summary>
    /// PW_RENDERFULLCONTENT — asks PrintWindow to include content rendered
    /// through DWM composition surfaces.
    /// </summary>
    private const uint PW_RENDERFULLCONTENT = 0x00000002;

    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const uint D3D11_SDK_VERSION = 7;
    private const uint D3D11_USAGE_STAGING = 3;
    private const uint D3D11_CPU_ACCESS_READ = 0x20000;
    private const uint D3D11_MAP_READ = 1;

    public bool IsAvailable => _initialized;

    /// <summary>
    /// Initialize D3D11 device, get DXGI duplication for the primary output.
    /// Returns false if any step fails (permissions, unsupported hardware).
    /// </summary>
    public bool Initialize()
    {
        // Idempotent: a second call never creates a second device while the first is still held.
        if (_initialized)
            return true;

        try
        {
            var hr = D3D11CreateDevice(
                IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero,
                0, IntPtr.Zero, 0, D3D11_SDK_VERSION,
                out _device, out _, out _context);

            // On any early return below, _device and _context may already be set; ReleaseTriplet
            // before the next Initialize keeps them from leaking.
            if (hr < 0 || _device == IntPtr.Zero)
                return false;

            hr = QueryInterface(_device, ref IID_IDXGIDevice, out var dxgiDevice);
            if (hr < 0) return false;

            try
            {
                hr = IDXGIDevice_GetAdapter(dxgiDevice, out var adapter);
                if (hr < 0) return false;

                try
                {
                    hr = IDXGIAdapter_EnumOutputs(adapter, 0, out var output);
                    if (hr < 0) return false;

                    try
                    {
                        var desc = new DXGI_OUTPUT_DESC();
                        IDXGIOutput_GetDesc(output, ref desc);

                        // Width and height come from desktop coordinates, e.g. Left 0, Right 1920
                        // gives 1920; a rotated or detached output can yield zero, which fails
                        // init.
                        _width = desc.DesktopCoordinates.Right - desc.DesktopCoordinates.Left;
                        _height = desc.DesktopCoordinates.Bottom - desc.DesktopCoordinates.Top;

                        if (_width <= 0 || _height <= 0)
                            return false;

                        hr = QueryInterface(output, ref IID_IDXGIOutput1, out var output1);
                        if (hr < 0) return false;

                        try
                        {
                            // Only this step stores into _duplication; the intermediate adapter,
                            // output and output1 are released by the finally blocks whichever way
                            // it ends.
                            hr = IDXGIOutput1_DuplicateOutput(output1, _device, out _duplication);
                            if (hr < 0) return false;

                            // The row buffer must match the width read just above before any frame
                            // is copied.
                            EnsureRowBuffer(_width);
                            _initialized = true;
                            return true;
                        }
                        finally
                        {
                            Release(output1);
                        }
                    }
                    finally
                    {
                        Release(output);
                    }
                }
                finally
                {
                    Release(adapter);
                }
            }
            finally
            {
                Release(dxgiDevice);
            }
        }
        catch
        {
            // Any exception from interop counts as an init failure; the caller's backoff decides
            // when to retry.
            return false;
        }
    }

    private void EnsureRowBuffer(int width)
    {
        int needed = width * 4;
        if (_rowBuffer == null || _rowBuffer.Length < needed)
            _rowBuffer = new byte[needed];
    }

    /// <summary>
    /// Capture the full primary display via DXGI duplication. The shorter
    /// overloads discard the sub-tier and new-frame flag.
    /// </summary>
    public Bitmap? CaptureFrame()
    {
        return CaptureFrame(out _, out _, out _);
    }

    public Bitmap? CaptureFrame(out CaptureNullReason nullReason)
    {
        return CaptureFrame(out nullReason, out _, out _);
    }

    public Bitmap? CaptureFrame(out CaptureNullReason nullReason, out DxgiSubTier sub, out bool wasNewFrame)
    {
        sub = DxgiSubTier.None;
        wasNewFrame = false;

        if (_disposed)
        {
            nullReason = CaptureNullReason.ResourcesDisposed;
            return null;
        }

        lock (_comLock)
        {
            // Double check under lock
            if (_disposed)
            {
                nullReason = CaptureNullReason.ResourcesDisposed;
                return null;
            }

            // Re-attempt init if previously failed (backoff to avoid CPU burn)
            if (!_initialized && DateTime.UtcNow >= _nextReinitAttempt)
            {
                // Clears any device or context left from a partial earlier Initialize so they are
                // not overwritten and leaked.
                ReleaseTriplet();
                if (Initialize())
                    _nextReinitAttempt = DateTime.MinValue;
                else
                    _nextReinitAttempt = DateTime.UtcNow.AddMilliseconds(ReinitBackoffMs);
            }

            if (!_initialized || _duplication == IntPtr.Zero)
            {
                nullReason = CaptureNullReason.NotInitialized;
                return null;
            }

            return CaptureFrameInner(out nullReason, out sub, out wasNewFrame);
        }
    }

    private Bitmap? CaptureFrameInner(out CaptureNullReason nullReason, out DxgiSubTier sub, out bool wasNewFrame)
    {
        sub = DxgiSubTier.None;
        wasNewFrame = false;

        // Step 1: acquire the next desktop frame (100ms timeout).
        var frameInfo = new DXGI_OUTDUPL_FRAME_INFO();
        // At most 100 ms blocking per call, and all of it under _comLock.
        var hr = IDXGIOutputDuplication_AcquireNextFrame(_duplication, 100, ref frameInfo, out var resource);

        if (hr == DXGI_ERROR_ACCESS_LOST)
        {
            // Reinitialize re-enters _comLock on the same thread, which Monitor allows.
            Reinitialize();
            nullReason = CaptureNullReason.NotInitialized;
            return null;
        }

        if (hr == DXGI_ERROR_WAIT_TIMEOUT)
        {
            nullReason = CaptureNullReason.DxgiWaitTimeout;
            return null;
        }

        if (hr < 0 || resource == IntPtr.Zero)
        {
            nullReason = CaptureNullReason.NotInitialized;
            return null;
        }

        // Step 2: skip frames whose LastPresentTime has not changed.
        // 0 means no present was recorded, so only a non-zero match is skipped.
        if (_lastPresentTime != 0 && frameInfo.LastPresentTime == _lastPresentTime)
        {
            // ReleaseFrame must follow every successful AcquireNextFrame or the next acquire
            // fails.
            IDXGIOutputDuplication_ReleaseFrame(_duplication);
            Release(resource);
            nullReason = CaptureNullReason.LastPresentTimeUnchanged;
            return null;
        }
        // Updated before the copy, so a frame whose copy later fails is still treated as seen.
        _lastPresentTime = frameInfo.LastPresentTime;

        try
        {
            // Step 3: QI the ID3D11Texture2D out of the desktop resource —
            // never raw-cast the IDXGIResource pointer to ID3D11Texture2D*.
            hr = QueryInterface(resource, ref IID_ID3D11Texture2D, out var texture);
            if (hr < 0)
            {
                nullReason = CaptureNullReason.NotInitialized;
                return null;
            }

            try
            {
                var result = CopyTextureToBitmap(texture, out nullReason, out sub);
                // True only when a bitmap was produced by the duplication path itself.
                wasNewFrame = (result != null && sub == DxgiSubTier.DxgiDup);
                return result;
            }
            finally
            {
                // Texture and resource are released with Marshal.Release directly since both are
                // known non-zero here.
                Marshal.Release(texture);
            }
        }
        finally
        {
            IDXGIOutputDuplication_ReleaseFrame(_duplication);
            Marshal.Release(resource);
        }
    }

    /// <summary>
    /// Copy the full desktop texture into a staging texture, map it and copy
    /// it row by row into a 32bpp bitmap of the full display.
    /// </summary>
    private Bitmap? CopyTextureToBitmap(nint texture, out CaptureNullReason nullReason, out DxgiSubTier sub)
    {
        sub = DxgiSubTier.None;

        // Create a staging texture matching the desktop dimensions
        var texDesc = new D3D11_TEXTURE2D_DESC();
        D3D11VtableHelpers.ID3D11Texture2D_GetDesc(texture, ref texDesc);

        // The desktop texture is GPU-only; a staging copy with CPU read access is needed before
        // Map can read it.
        texDesc.Usage = D3D11_USAGE_STAGING;
        texDesc.BindFlags = 0;
        texDesc.CPUAccessFlags = D3D11_CPU_ACCESS_READ;
        texDesc.MiscFlags = 0;

        var hr = D3D11VtableHelpers.ID3D11Device_CreateTexture2D(_device, ref texDesc, IntPtr.Zero, out var staging);
        if (hr < 0)
        {
            nullReason = CaptureNullReason.NotInitialized;
            return null;
        }

        try
        {
            D3D11VtableHelpers.ID3D11DeviceContext_CopyResource(_context, staging, texture);

            var mapped = new D3D11_MAPPED_SUBRESOURCE();
            hr = D3D11VtableHelpers.ID3D11DeviceContext_Map(_context, staging, 0, D3D11_MAP_READ, 0, ref mapped);
            if (hr < 0)
            {
                nullReason = CaptureNullReason.NotInitialized;
                return null;
            }

            try
            {
                // The copy follows the staging texture's own size: a rotated (portrait) output
                // swaps its desktop width and height, but not the duplicated texture's.
                int width = (int)texDesc.Width, height = (int)texDesc.Height;
                // mapped.RowPitch can be larger than width*4 (GPU row alignment),
                // so copy each row separately instead of one block.
                var desktop = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var rect = new Rectangle(0, 0, width, height);
                var bmpData = desktop.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                int rowBytes = width * 4;
                EnsureRowBuffer(width);
                var rowBuf = _rowBuffer;

                for (int y = 0; y < height; y++)
                {
                    // Example: 1920 wide gives rowBytes 7680, while RowPitch may be 7936; offsets
                    // use each side's own stride.
                    IntPtr srcRow = IntPtr.Add(mapped.pData, y * (int)mapped.RowPitch);
                    IntPtr dstRow = IntPtr.Add(bmpData.Scan0, y * bmpData.Stride);
                    // Two copies through the managed buffer because Marshal.Copy has no
                    // pointer-to-pointer overload.
                    Marshal.Copy(srcRow, rowBuf!, 0, rowBytes);
                    Marshal.Copy(rowBuf!, 0, dstRow, rowBytes);
                }

                desktop.UnlockBits(bmpData);

                nullReason = CaptureNullReason.None;
                sub = DxgiSubTier.DxgiDup;
                return desktop;
            }
            finally
            {
                // Unmap runs even if bitmap creation throws; staging is released afterwards in the
                // outer finally.
                D3D11VtableHelpers.ID3D11DeviceContext_Unmap(_context, staging, 0);
            }
        }
        finally
        {
            Marshal.Release(staging);
        }
    }

    /// <summary>
    /// Explicit fallback rungs. The GDI rung returns a virtual-screen frame
    /// and reports its origin (originX/originY) for crop arithmetic.
    ///
    /// PrintWindow → CapturePrintWindowFallback
    /// Gdi         → CaptureGdiFallback (origin handling)
    /// </summary>
    public static Bitmap? CaptureFallbackRung(DxgiSubTier rung, out int originX, out int originY)
    {
        // Zero origin is the contract for every rung except Gdi, so CropToGameWindow can use it
        // directly.
        originX = 0;
        originY = 0;

        if (rung == DxgiSubTier.PrintWindow)
            return CapturePrintWindowFallback();

        if (rung == DxgiSubTier.Gdi)
            return CaptureGdiFallback(out originX, out originY);

        return null;
    }

    /// <summary>
    /// PrintWindow(PW_RENDERFULLCONTENT) on the game HWND, sized to its window rect.
    /// </summary>
    private static Bitmap? CapturePrintWindowFallback()
    {
        try
        {
            var hwnd = FindGameWindow();
            if (hwnd == IntPtr.Zero)
                return null;

            if (!GetWindowRect(hwnd, out var rect))
                return null;

            var w = rect.Right - rect.Left;
            var h = rect.Bottom - rect.Top;
            if (w <= 0 || h <= 0)
                return null;

            var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using var gfx = Graphics.FromImage(result);
            var hdc = gfx.GetHdc();
            try
            {
                if (!PrintWindow(hwnd, hdc, PW_RENDERFULLCONTENT))
                {
                    // The HDC is released here, so finally skips it.
                    gfx.ReleaseHdc(hdc);
                    hdc = IntPtr.Zero;
                    result.Dispose();
                    return null;
                }
            }
            finally
            {
                if (hdc != IntPtr.Zero) gfx.ReleaseHdc(hdc);
            }

            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// GDI CopyFromScreen across the virtual screen rect (SM_XVIRTUALSCREEN
    /// 76 / SM_YVIRTUALSCREEN 77 / SM_CXVIRTUALSCREEN 78 / SM_CYVIRTUALSCREEN
    /// 79), falling back to the primary screen size. Returns the screen bitmap
    /// plus the coordinate offset so crop arithmetic knows the frame's origin.
    /// </summary>
    private static Bitmap? CaptureGdiFallback(out int originX, out int originY)
    {
        originX = 0;
        originY = 0;
        try
        {
            var x = GetSystemMetrics(76); // SM_XVIRTUALSCREEN
            var y = GetSystemMetrics(77); // SM_YVIRTUALSCREEN
            var w = GetSystemMetrics(78); // SM_CXVIRTUALSCREEN
            var h = GetSystemMetrics(79); // SM_CYVIRTUALSCREEN

            if (w <= 0 || h <= 0)
            {
                // Origin is reset with the size so the returned frame still describes where it
                // starts.
                x = 0; y = 0;
                w = GetSystemMetrics(0); // SM_CXSCREEN
                h = GetSystemMetrics(1); // SM_CYSCREEN
                if (w <= 0 || h <= 0)
                    return null;
            }

            var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using var gfx = Graphics.FromImage(result);
            // The virtual screen origin can be negative when a monitor sits left of or above the
            // primary one; the copy starts there.
            gfx.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h), CopyPixelOperation.SourceCopy);
            originX = x;
            originY = y;

            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Get the game window's size from its window rect.</summary>
    public static bool TryGetGameWindowSize(out int width, out int height)
    {
        width = 0;
        height = 0;

        var hwnd = FindGameWindow();
        if (hwnd == IntPtr.Zero)
            return false;

        if (!GetWindowRect(hwnd, out var rect))
            return false;

        width = rect.Right - rect.Left;
        height = rect.Bottom - rect.Top;
        return width > 0 && height > 0;
    }

    /// <summary>
    /// Crop a primary-display frame (origin 0,0) to the game window.
    /// </summary>
    public static Bitmap? CropToGameWindow(Bitmap desktop)
    {
        return CropToGameWindow(desktop, 0, 0);
    }

    /// <summary>
    /// Crop a full-display frame to the game window, given the display frame's
    /// virtual-screen origin (both 0 for the primary-display capture paths).
    /// </summary>
    public static Bitmap? CropToGameWindow(Bitmap frame, int originX, int originY)
    {
        var hwnd = FindGameWindow();

        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var rect))
            return null;

        // Intersect the game window with the frame we actually have. An empty
        // window rect, or one that overlaps the frame by less than half of its
        // area, is rejected.
        long full = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
        int left = Math.Max(rect.Left, originX);
        int top = Math.Max(rect.Top, originY);
        // Frame bounds are in screen coordinates: origin plus bitmap size.
        int right = Math.Min(rect.Right, originX + frame.Width);
        int bottom = Math.Min(rect.Bottom, originY + frame.Height);
        long ov = (long)Math.Max(0, right - left) * Math.Max(0, bottom - top);
        if (full <= 0 || ov * 2 < full)
            return null;

        // Converts the clipped screen rect back into frame pixels; e.g. window Left 100 with
        // origin -1920 gives gx 2020.
        int gx = left - originX;
        int gy = top - originY;
        int w = right - left;
        int h = bottom - top;

        var crop = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var gfx = Graphics.FromImage(crop);
        gfx.DrawImage(frame, new Rectangle(0, 0, w, h), new Rectangle(gx, gy, w, h), GraphicsUnit.Pixel);
        return crop;
    }

    /// <summary>
    /// Find the game window by its class name, regardless of minimized state.
    /// </summary>
    public static nint FindGameWindowAnyState()
    {
        // Unlike FindGameWindow, a minimized window is returned and there is no process-name
        // fallback.
        return FindWindowW("Valve001", nint.Zero);
    }

    /// <summary>Find the game window via FindWindow or EnumWindows fallback.</summary>
    public static nint FindGameWindow()
    {
        // Try known window class first (Valve001 for Half-Life native DX mode)
        var hwnd = FindWindowW("Valve001", nint.Zero);
        if (hwnd != IntPtr.Zero)
        {
            // Only return if it's not minimized
            if (!IsIconic(hwnd))
                return hwnd;
        }

        // Fallback: enumerate visible, non-minimized windows of the hl process
        // and pick the one with the largest rect.
        nint bestHwnd = IntPtr.Zero;
        long bestArea = 0;

        // The callback runs synchronously on this thread, so the captured locals are final when
        // EnumWindows returns.
        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd) || IsIconic(hWnd))
                return true;

            GetWindowThreadProcessId(hWnd, out var pid);
            try
            {
                if (!ProcessNameResolver.IsProcessNamed(pid, "hl"))
                    return true;

                if (!GetWindowRect(hWnd, out var rect))
                    return true;

                // Ties keep the first window found; returns zero when no hl window is visible.
                long area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
                if (area > bestArea)
                {
                    bestArea = area;
                    bestHwnd = hWnd;
                }
            }
            catch { }

            return true;
        }, nint.Zero);

        return bestHwnd;
    }

    /// <summary>Force re-initialization of the duplication resources.</summary>
    public void ForceReinitialize()
    {
        if (_disposed) return;
        Reinitialize();
    }

    private void Reinitialize()
    {
        lock (_comLock)
        {
            ReleaseTriplet();
            // Also arms the backoff, so CaptureFrame does not rebuild again immediately if this
            // attempt fails.
            _initialized = false;
            // Arm auto-recovery backoff; next CaptureFrame() triggers re-init
            _nextReinitAttempt = Initialize() ? DateTime.MinValue : DateTime.UtcNow.AddMilliseconds(ReinitBackoffMs);
        }
    }

    private void ReleaseTriplet()
    {
        // Released in reverse order of creation, and each field is zeroed so a second call is a
        // no-op.
        if (_duplication != IntPtr.Zero) { Release(_duplication); _duplication = IntPtr.Zero; }
        if (_context != IntPtr.Zero) { Release(_context); _context = IntPtr.Zero; }
        if (_device != IntPtr.Zero) { Release(_device); _device = IntPtr.Zero; }
    }

    private static void Release(nint comPtr)
    {
        if (comPtr != IntPtr.Zero)
            Marshal.Release(comPtr);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before taking the lock so captures waiting on it see disposal and return instead of
        // using released pointers.
        _disposed = true;
        lock (_comLock)
        {
            ReleaseTriplet();
            _initialized = false;
        }
    }

    // ---- COM helpers (vtable calls via IntPtr.Size offsets) ----

    private static int QueryInterface(nint pUnk, ref Guid iid, out nint ppv)
    {
        return Marshal.QueryInterface(pUnk, in iid, out ppv);
    }

    private static int IDXGIDevice_GetAdapter(nint pDevice, out nint pAdapter)
    {
        var vtbl = Marshal.ReadIntPtr(pDevice);
        // Slot 7 is the first method after IUnknown (3) and IDXGIObject (4); all these slot
        // indices assume the exact interface layout.
        var fn = Marshal.ReadIntPtr(vtbl, 7 * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<GetAdapterDelegate>(fn)(pDevice, out pAdapter);
    }

    private static int IDXGIAdapter_EnumOutputs(nint pAdapter, uint index, out nint pOutput)
    {
        var vtbl = Marshal.ReadIntPtr(pAdapter);
        var fn = Marshal.ReadIntPtr(vtbl, 7 * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<EnumOutputsDelegate>(fn)(pAdapter, index, out pOutput);
    }

    private static void IDXGIOutput_GetDesc(nint pOutput, ref DXGI_OUTPUT_DESC desc)
    {
        var vtbl = Marshal.ReadIntPtr(pOutput);
        var fn = Marshal.ReadIntPtr(vtbl, 7 * IntPtr.Size);
        Marshal.GetDelegateForFunctionPointer<GetDescDelegate>(fn)(pOutput, ref desc);
    }

    private static int IDXGIOutput1_DuplicateOutput(nint pOutput1, nint pDevice, out nint pDuplication)
    {
        var vtbl = Marshal.ReadIntPtr(pOutput1);
        var fn = Marshal.ReadIntPtr(vtbl, 22 * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<DuplicateOutputDelegate>(fn)(pOutput1, pDevice, out pDuplication);
    }

    private static int IDXGIOutputDuplication_AcquireNextFrame(nint pDup, uint timeout, ref DXGI_OUTDUPL_FRAME_INFO info, out nint pResource)
    {
        var vtbl = Marshal.ReadIntPtr(pDup);
        var fn = Marshal.ReadIntPtr(vtbl, 8 * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<AcquireNextFrameDelegate>(fn)(pDup, timeout, ref info, out pResource);
    }

    private static void IDXGIOutputDuplication_ReleaseFrame(nint pDup)
    {
        var vtbl = Marshal.ReadIntPtr(pDup);
        var fn = Marshal.ReadIntPtr(vtbl, 14 * IntPtr.Size);
        Marshal.GetDelegateForFunctionPointer<ReleaseFrameDelegate>(fn)(pDup);
    }

    // ---- P/Invoke ----

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint pAdapter, int DriverType, nint Software, uint Flags, nint pFeatureLevels, uint FeatureLevels, uint SDKVersion, out nint ppDevice, out int pFeatureLevel, out nint ppImmediateContext);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string lpClassName, nint lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);

    // ---- Delegates ----
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAdapterDelegate(nint self, out nint pAdapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumOutputsDelegate(nint self, uint index, out nint pOutput);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDescDelegate(nint self, ref DXGI_OUTPUT_DESC desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int DuplicateOutputDelegate(nint self, nint pDevice, out nint pDuplication);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AcquireNextFrameDelegate(nint self, uint timeout, ref DXGI_OUTDUPL_FRAME_INFO info, out nint pResource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReleaseFrameDelegate(nint self);

    // ---- Desktop-resource frame metadata ----
    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_OUTDUPL_FRAME_INFO
    {
        public long LastPresentTime;
        public long LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced;
        public int ProtectedContentMaskedOut;
        public DXGI_OUTDUPL_POINTER_SHAPE_INFO PointerShapeInfo;
        public uint TotalMetadataBufferSize;
        public uint PointerShapeBufferSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_OUTDUPL_POINTER_SHAPE_INFO
    {
        public uint Type;
        public uint Width;
        public uint Height;
        public uint Pitch;
        public POINT HotSpot;
    }

    // ---- DXGI_OUTPUT_DESC struct ----
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] DeviceName;
        public RECT DesktopCoordinates;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }
}
