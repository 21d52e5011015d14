/*
 * Managed copies of Direct3D 11 texture, sample and mapped-subresource structures, whose field
 * order sets their sequential native layout.
 */
namespace ZalvaDex.Desktop.Interop;

internal struct D3D11_TEXTURE2D_DESC
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public uint Format;
    public DXGI_SAMPLE_DESC SampleDesc;
    public uint Usage;
    public uint BindFlags;
    public uint CPUAccessFlags;
    public uint MiscFlags;
}

internal struct DXGI_SAMPLE_DESC
{
    public uint Count;
    public uint Quality;
}

internal struct D3D11_MAPPED_SUBRESOURCE
{
    public nint pData;
    /// <summary>
    /// Rows may be padded, so step through pData by RowPitch, not Width.
    /// </summary>
    public uint RowPitch;
    public uint DepthPitch;
}
