// Stand-in for the keyboard and mouse: this machine (neither Windows nor macOS) has no input capture.
// It replays recorded input from the file that ZALVADEX_INPUT_REPLAY names: JSON lines in the
// bundle's own forms, an InputEvent (input_log.jsonl) or a MouseEvent (mouse_events.jsonl) a line.
// Without the variable it yields none. The records are derived by the real InputDerivation.
using System.Text.Json;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services;

public sealed class ReplayInputMonitor : DerivationInputMonitor
{
    public const string ReplayVariable = "ZALVADEX_INPUT_REPLAY";

    public ReplayInputMonitor(DetectionSettings detection) : base(detection)
    {
    }

    public override void Start()
    {
        var path = Environment.GetEnvironmentVariable(ReplayVariable);
        if (string.IsNullOrEmpty(path)) return;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (line.Contains("\"VirtualKey\""))
            {
                var k = JsonSerializer.Deserialize<InputEvent>(line);
                Derivation.OnKey(k.VirtualKey, k.IsKeyDown, k.TimestampTicks, k.TimestampMs, k.Injected);
            }
            else
            {
                Derivation.OnMouse(JsonSerializer.Deserialize<MouseEvent>(line));
            }
        }
    }

    public override void Stop() => Derivation.Flush();

    public override void Dispose() { }
}
