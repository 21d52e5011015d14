namespace ZalvaDex.Core.Models;

/// <summary>What the input monitor actually did this session.</summary>
public class InputMonitorDiagnostics
{
    public bool KeyboardHookInstalled { get; set; }
    public bool MouseHookInstalled { get; set; }
    public string? HookInstallError { get; set; }
    /// <summary>
    /// Callbacks counted before the focus gate; GateDropped is the part of these the gate rejected.
    /// </summary>
    public long RawCallbacksPreGate { get; set; }
    public long GateDropped { get; set; }

    /// <summary>How many frames reached the handler only because the focus gate
    /// could not say either way.</summary>
    public long FallbackEngaged { get; set; }

    public long FallbackSaidGame { get; set; }

    public long GateRecheckRescues { get; set; }

    public long NameFallbackEngaged { get; set; }

    public long WindowIdentitySaidGame { get; set; }

    /// <summary>
    /// Null when no per-path breakdown was recorded.
    /// </summary>
    public Dictionary<string, long>? GateDropForegroundPaths { get; set; }
}
