using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// macOS process scanner using System.Diagnostics.Process.
/// Enumerates all running processes, computes SHA256 for executables,
/// and checks against the cheat database.
/// </summary>
public class MacProcessScannerService : IProcessScanner
{
    public bool LastScanEnumFailed => false;

    // Fast path: HL game binaries carry no cheat signature. Skip them
    // before the path/exists/hash chain.
    private static readonly HashSet<string> SkipNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "hl_osx", "hl", "steam_osx", "steam", "steamwebhelper",
    };

    public List<ProcessInfo> Scan()
    {
        var processes = new List<ProcessInfo>();
        // One timestamp is shared by every entry so a scan's results group together.
        var scanTime = DateTime.UtcNow;

        try
        {
            var allProcesses = Process.GetProcesses();

            foreach (var proc in allProcesses)
            {
                try
                {
                    // Names in the skip set are never hashed or added to the result, so they never
                    // appear as known cheats.
                    if (SkipNames.Contains(proc.ProcessName)) { continue; }
                    // MainModule can throw for processes this user may not inspect; such a process
                    // is kept with no path, so its name is still checked.
                    string exePath;
                    try { exePath = proc.MainModule?.FileName ?? ""; }
                    catch { exePath = ""; }
                    string sha256 = "";

                    // Compute SHA256 only for files that exist and are readable
                    if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                    {
                        try
                        {
                            using var stream = File.OpenRead(exePath);
                            // A hash failure leaves sha256 empty, so the cheat lookup gets only
                            // the process name to go on.
                            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
                        }
                        catch
                        {
                            // Access denied or file locked — skip hash
                        }
                    }

                    processes.Add(new ProcessInfo
                    {
                        Pid = proc.Id,
                        Name = proc.ProcessName,
                        Path = exePath,
                        Sha256 = sha256,
                        IsKnownCheat = CheatSignatureDatabase.IsKnownCheat(sha256, proc.ProcessName),
                        ScanTime = scanTime
                    });
                }
                catch
                {
                    // Process may have exited between enumeration and access — skip
                }
                finally
                {
                    // Each Process holds a native handle; disposing in finally releases it even
                    // when the entry is skipped or throws.
                    proc.Dispose();
                }
            }
        }
        catch
        {
            // Process enumeration can fail due to permissions — return empty list
        }

        // Empty both when enumeration fails and when nothing runs; callers cannot tell these
        // apart.
        return processes;
    }
}
