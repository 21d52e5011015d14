using System.Runtime.Versioning;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Windows input capture for a session: <see cref="LowLevelInputHooks"/> captures keyboard, mouse
/// and raw motion, and <see cref="InputDerivation"/> turns them into the queued records. Input is
/// recorded only while the game window has focus; the hooks count what their focus gate drops.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InputMonitorService : DerivationInputMonitor
{
    private LowLevelInputHooks? _hooks;

    public InputMonitorService(DetectionSettings detection) : base(detection)
    {
    }

    public override void Start()
    {
        _hooks = new LowLevelInputHooks(Derivation);
        _hooks.Start();
    }

    /// <summary>
    /// The open telemetry sample and motion buckets are queued only after the hook thread has
    /// ended, so the derivation is never called from two threads.
    /// </summary>
    public override void Stop()
    {
        _hooks?.Dispose();
        Derivation.Flush();
    }

    public override long MotionPacketsUnfocused => _hooks?.MotionPacketsUnfocused ?? 0;
    /// <summary>Null before Start; the hooks keep them after Stop for the session to read.</summary>
    public override string? MotionStartError => _hooks?.MotionStartError;
    public override InputMonitorDiagnostics? Diagnostics => _hooks?.Diagnostics;

    /// <summary>Same as Stop; a second call finds the hooks ended and nothing left to flush.</summary>
    public override void Dispose() => Stop();
}
