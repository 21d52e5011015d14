using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ZalvaDex.Desktop.Interop;

/// <summary>
/// Resolves a process id to its executable path with OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION)
/// and QueryFullProcessImageNameW, which also works for elevated processes of the same user.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessNameResolver
{
    /// <summary>Ok is 0, so callers may also test the result against 0.</summary>
    public enum Status
    {
        Ok = 0,
        /// <summary>OpenProcess refused the id (gone, protected, or 0 from a failed lookup).</summary>
        OpenFailed,
        /// <summary>The process opened but its image name could not be read.</summary>
        QueryFailed,
    }

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Full Win32 path of the process image; path is "" unless the result is Ok.
    /// </summary>
    public static Status TryResolvePath(uint pid, out string path)
    {
        path = "";
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == nint.Zero)
            return Status.OpenFailed;

        try
        {
            var buf = new StringBuilder(1024);
            // In: the buffer size in characters; out: the characters written, without terminator.
            uint size = (uint)buf.Capacity;
            if (!QueryFullProcessImageNameW(handle, 0, buf, ref size))
                return Status.QueryFailed;
            path = buf.ToString(0, (int)size);
            return Status.Ok;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// True when the process image's file name without extension equals name, ignoring case
    /// ("hl" matches ...\hl.exe); false when the path cannot be resolved.
    /// </summary>
    public static bool IsProcessNamed(uint pid, string name) =>
        TryResolvePath(pid, out var path) == Status.Ok
        && Path.GetFileNameWithoutExtension(path).Equals(name, StringComparison.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint hObject);
}
