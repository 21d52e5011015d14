namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Tiers are ordered by capture quality; a higher number means a weaker fallback, and None means
/// nothing worked.
/// </summary>
public enum DxgiSubTier
{
    None = 0,
    DxgiDup = 1,       // D3D11 Desktop Duplication OK
    PrintWindow = 2,   // GDI PrintWindow fallback OK
    Gdi = 3,           // Plain GDI copy only
}
