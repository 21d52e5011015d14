using System.Diagnostics;
using ZalvaDex.Core.Models;
using System.Text;
using System.Text.Json;

namespace ZalvaDex.Core.Services;

/// <summary>
/// On-disk capture of bundle-side failures (missing bundled file, pipe contact lost,
/// etc.) with a 256 KB rotation budget.
///
/// Records are appended as jsonl; when the file reaches MaxLogBytes it is rotated to a single
/// ".1" sibling.
/// </summary>
public static class BundleFailureLog
{
    /// <summary>
    /// Rotation triggers once the live file is at least this size, so live and rotated files
    /// together stay near 512 KB plus one record.
    /// </summary>
    public const long MaxLogBytes = 256 * 1024;

    /// <summary>
    /// The canonical on-disk log path (the client's own executable path plus
    /// ".bundle-failures.jsonl"). Single source of the path the Append sink, the read-only
    /// dev path, and the <see cref="BundleFailureReporter"/> flush all use, so they can
    /// never resolve different files.
    /// </summary>
    public static string LogPath()
    {
        using var process = Process.GetCurrentProcess();
        var exe = process.MainModule?.FileName;
        // An empty result makes every reader and writer treat logging as unavailable rather than
        // writing relative to the working directory.
        return string.IsNullOrEmpty(exe) ? "" : exe + ".bundle-failures.jsonl";
    }

    /// <summary>
    /// Read-only tail of the on-disk jsonl. Returns events whose
    /// <c>LoggedAtUtc</c> is at/after the supplied cutoff, in chronological order, parsing
    /// the rotated file first then the live file. Never writes, never rotates.
    /// </summary>
    public static IReadOnlyList<BundleFailureRecord> ReadFrom(string path, DateTime fromUtc)
    {
        var records = new List<BundleFailureRecord>();
        if (string.IsNullOrEmpty(path))
        {
            return records;
        }

        // The rotated file is read before the live one, but the final sort by timestamp decides
        // the order anyway.
        foreach (var file in new[] { path + ".1", path })
        {
            foreach (var line in ReadLinesSafe(file))
            {
                BundleFailureRecord? rec;
                try
                {
                    rec = JsonSerializer.Deserialize<BundleFailureRecord>(line);
                }
                catch (JsonException)
                {
                    continue; // a corrupt/partial line must not hide the rest of the log
                }

                // A line that deserializes to null is skipped; the cutoff is inclusive so records
                // at the watermark timestamp come back for count-based skipping.
                if (rec is not null && rec.LoggedAtUtc >= fromUtc)
                {
                    records.Add(rec);
                }
            }
        }

        // OrderBy is stable, so records sharing a timestamp keep their file order, which the
        // reporter's same-timestamp count relies on.
        return records.OrderBy(r => r.LoggedAtUtc).ToList();
    }

    private static IEnumerable<string> ReadLinesSafe(string path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<string>();
            }

            // FileShare.ReadWrite lets this read proceed while the appender holds the file open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            // Splitting on '\n' leaves a trailing empty element and any '\r', both filtered or
            // tolerated by the parser.
            lines = reader.ReadToEnd().Split('\n');
        }
        catch
        {
            return Array.Empty<string>(); // a read must never throw into the caller
        }

        return lines.Where(l => !string.IsNullOrWhiteSpace(l));
    }

    /// <summary>
    /// Append a bundle-failure record to the canonical log.
    /// ZipPath is recorded as given.
    /// MissingFileName is captured from the FileNotFoundException when present.
    /// StagingDirExists is probed on the zip path's parent directory, or on the staging
    /// directory argument when no zip path is given.
    /// </summary>
    public static bool Append(
        BundleFailureStage stage,
        string? clientVersion,
        string? zipPath,
        Exception? ex = null,
        bool? existedAtStop = null,
        long? sizeAtStop = null,
        // Optional pre-existing staging directory the writer was (or would have been) using.
        // When supplied and zipPath is null or empty, StagingDirExists
        // is computed off this directory instead. Callers that don't have one can pass
        // the install dir; null leaves StagingDirExists unset.
        string? stagingDir = null)
    {
        return AppendTo(LogPath(), stage, clientVersion, zipPath, ex, existedAtStop, sizeAtStop, stagingDir);
    }

    /// <summary>
    /// Test seam: identical to <see cref="Append"/> but targets an explicit file so append,
    /// rotation, and StagingDirExists probe behavior can be exercised without touching the real
    /// install root.
    /// </summary>
    public static bool AppendTo(
        string path,
        BundleFailureStage stage,
        string? clientVersion,
        string? zipPath,
        Exception? ex = null,
        bool? existedAtStop = null,
        long? sizeAtStop = null,
        string? stagingDir = null)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var record = new BundleFailureRecord
            {
                LoggedAtUtc = DateTime.UtcNow,
                ClientVersion = clientVersion,
                Stage = stage,
                ZipPath = zipPath,
                ExceptionType = ex?.GetType().Name,
                Message = ex?.Message,
                MissingFileName = (ex as FileNotFoundException)?.FileName,
                ExistedAtStop = existedAtStop,
                SizeAtStop = sizeAtStop,
                StagingDirExists = TryProbeStagingDir(zipPath, stagingDir),
            };

            // Rotation runs before the write, so the record goes into a fresh file when the old
            // one has reached the cap.
            Rotate(path);

            var line = JsonSerializer.Serialize(record) + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);

            // Another handle may briefly hold the file, so a bounded
            // append retry (20/40/60/80 ms) instead of a single attempt. A persistent
            // refusal stays on the graceful-miss contract below.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    using var fs = new FileStream(
                        path,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.ReadWrite);
                    // Whole record written in one call so a reader never sees half a line from
                    // this appender under normal conditions.
                    fs.Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (IOException) when (attempt < 4)
                {
                    System.Threading.Thread.Sleep(20 * (attempt + 1));
                }
            }

            return false; // persistent contention — the graceful-miss path
        }
        catch
        {
            return false;
        }
    }

    private static bool? TryProbeStagingDir(string? zipPath, string? stagingDir)
    {
        try
        {
            string? probeDir = string.IsNullOrEmpty(zipPath)
                // No zip path: probe the explicit staging-dir argument when present.
                ? stagingDir
                // Zip path: probe its parent (staging) dir.
                : System.IO.Path.GetDirectoryName(zipPath);
            // Null means unknown, distinct from false meaning the directory was checked and
            // absent.
            return string.IsNullOrEmpty(probeDir) ? null : System.IO.Directory.Exists(probeDir);
        }
        catch
        {
            return null;
        }
    }

    private static void Rotate(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            // A failed rotation is swallowed; the append proceeds on the existing file.
            File.Move(path, path + ".1", overwrite: true);
        }
        catch
        {
            // Logging our own logger is meaningless and quietly defeats the guard.
        }
    }
}
