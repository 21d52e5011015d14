/*
 * Calls a few Direct3D 11 methods on raw COM interface pointers without managed wrappers. Every
 * helper reads the object's vtable pointer, fetches one slot scaled by pointer size, wraps it in a
 * StdCall delegate and invokes it with the object pointer as the first argument. The helpers hold
 * no state and never add or release references, so callers keep ownership of every pointer they
 * pass.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Shared raw COM vtable-call helpers for D3D11 capture code. Centralized
/// so the ABI assumption lives in one file. Vtable slots follow the
/// d3d11.h declaration order:
///   ID3D11Texture2D::GetDesc            = 10
///   ID3D11Device::CreateTexture2D       = 5
///   ID3D11DeviceContext::Map            = 14
///   ID3D11DeviceContext::Unmap          = 15
///   ID3D11DeviceContext::CopyResource   = 47
/// </summary>
[SupportedOSPlatform("windows")]
internal static class D3D11VtableHelpers
{
    public static void ID3D11Texture2D_GetDesc(IntPtr pTex, ref D3D11_TEXTURE2D_DESC desc)
    {
        // The first pointer-sized word of any COM object is its vtable address.
        var pVtbl = Marshal.ReadIntPtr(pTex);
        // Slot offsets scale with pointer size: slot 10 sits at byte 80 in a 64-bit process and
        // byte 40 in a 32-bit one.
        var fnPtr = Marshal.ReadIntPtr(pVtbl, 10 * IntPtr.Size);
        // A fresh delegate is created on each call; nothing is cached.
        var deleg = Marshal.GetDelegateForFunctionPointer<TexGetDescDelegate>(fnPtr);
        deleg(pTex, ref desc);
    }

    public static int ID3D11Device_CreateTexture2D(
        IntPtr pDevice, ref D3D11_TEXTURE2D_DESC desc, IntPtr initData, out IntPtr ppTexture)
    {
        var pVtbl = Marshal.ReadIntPtr(pDevice);
        var fnPtr = Marshal.ReadIntPtr(pVtbl, 5 * IntPtr.Size);
        var deleg = Marshal.GetDelegateForFunctionPointer<CreateTexture2DDelegate>(fnPtr);
        // The HRESULT is passed back unchanged, so callers must check it before using ppTexture.
        return deleg(pDevice, ref desc, initData, out ppTexture);
    }

    public static void ID3D11DeviceContext_CopyResource(IntPtr pCtx, IntPtr dst, IntPtr src)
    {
        var pVtbl = Marshal.ReadIntPtr(pCtx);
        var fnPtr = Marshal.ReadIntPtr(pVtbl, 47 * IntPtr.Size);
        var deleg = Marshal.GetDelegateForFunctionPointer<CopyResourceDelegate>(fnPtr);
        deleg(pCtx, dst, src);
    }

    public static int ID3D11DeviceContext_Map(
        IntPtr pCtx, IntPtr pResource, uint subresource, uint mapType, uint flags, ref D3D11_MAPPED_SUBRESOURCE mapped)
    {
        var pVtbl = Marshal.ReadIntPtr(pCtx);
        var fnPtr = Marshal.ReadIntPtr(pVtbl, 14 * IntPtr.Size);
        var deleg = Marshal.GetDelegateForFunctionPointer<MapDelegate>(fnPtr);
        // A successful Map must be paired with Unmap on the same resource and subresource; the
        // mapped pointer is valid only until then.
        return deleg(pCtx, pResource, subresource, mapType, flags, ref mapped);
    }

    public static void ID3D11DeviceContext_Unmap(IntPtr pCtx, IntPtr pResource, uint subresource)
    {
        var pVtbl = Marshal.ReadIntPtr(pCtx);
        var fnPtr = Marshal.ReadIntPtr(pVtbl, 15 * IntPtr.Size);
        var deleg = Marshal.GetDelegateForFunctionPointer<UnmapDelegate>(fnPtr);
        deleg(pCtx, pResource, subresource);
    }

    /// <summary>
    /// Each delegate takes the interface pointer first, as COM's implicit this argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void TexGetDescDelegate(IntPtr self, ref D3D11_TEXTURE2D_DESC desc);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DDelegate(
        IntPtr self, ref D3D11_TEXTURE2D_DESC desc, IntPtr initData, out IntPtr ppTexture);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceDelegate(IntPtr self, IntPtr dst, IntPtr src);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapDelegate(
        IntPtr self, IntPtr pResource, uint subresource, uint mapType, uint flags, ref D3D11_MAPPED_SUBRESOURCE mapped);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapDelegate(IntPtr self, IntPtr pResource, uint subresource);
}
