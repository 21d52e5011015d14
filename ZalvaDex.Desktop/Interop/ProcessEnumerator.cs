using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Lists running processes with psapi EnumProcesses and resolves each image through
/// <see cref="ProcessNameResolver"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessEnumerator
{
    /// <summary>
    /// One entry per process id. Name is the image file name (e.g. "hl.exe") and Path its full
    /// path; when the image cannot be read (Idle, System, protected or vanished processes) both
    /// are "" and NameSkipped is true. enumFailed is true, with an empty list, when the process
    /// list itself could not be read.
    /// </summary>
    public static List<(int Pid, string Name, string Path, bool NameSkipped)> GetRunningProcesses(out bool enumFailed)
    {
        var result = new List<(int, string, string, bool)>();
        var pids = new uint[1024];
        uint bytesReturned;
        // A full buffer may mean more processes than fit, so grow until one call leaves room.
        while (true)
        {
            if (!EnumProcesses(pids, (uint)pids.Length * sizeof(uint), out bytesReturned))
            {
                enumFailed = true;
                return result;
            }
            if (bytesReturned < pids.Length * sizeof(uint))
                break;
            pids = new uint[pids.Length * 2];
        }
        enumFailed = false;

        for (int i = 0; i < bytesReturned / sizeof(uint); i++)
        {
            var pid = pids[i];
            if (ProcessNameResolver.TryResolvePath(pid, out var path) == ProcessNameResolver.Status.Ok)
                result.Add(((int)pid, System.IO.Path.GetFileName(path), path, false));
            else
                result.Add(((int)pid, "", "", true));
        }
        return result;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumProcesses([Out] uint[] lpidProcess, uint cb, out uint lpcbNeeded);
}
