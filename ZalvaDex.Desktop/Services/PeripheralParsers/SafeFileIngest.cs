using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

/// <summary>
/// Bounded, defensive helpers for reading vendor config files and databases.
/// </summary>
internal static class SafeFileIngest
{
    /// <summary>
    /// 16 MiB, which is 16,777,216 bytes.
    /// </summary>
    public const long MaxConfigBytes = 16 * 1024 * 1024;
    public const int MaxJsonDepth = 32;
    /// <summary>
    /// 256L keeps the product in long arithmetic; the result is 268,435,456 bytes.
    /// </summary>
    public const long MaxSqliteBytes = 256L * 1024 * 1024;
    public const long MaxXmlChars = 10_000_000;
    public const long MaxXmlEntityChars = 100_000;
    /// <summary>
    /// Only the first eight skipped paths are named, while Count still reports them all.
    /// </summary>
    private const int MaxReportedSkipNames = 8;

    public static JsonDocumentOptions JsonOptions { get; } = new JsonDocumentOptions
    {
        MaxDepth = MaxJsonDepth,
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Copies the database to a temp file, opens the copy read-only and runs `work`
    /// on it. Returns null when the file is missing, too large or anything fails.
    /// The temp copy is always deleted afterwards.
    /// </summary>
    public static T? WithReadOnlySqliteCopy<T>(string dbPath, Func<SqliteConnection, T> work, long maxBytes = MaxSqliteBytes)
        where T : class
    {
        string? tempPath = null;
        try
        {
            // The size check happens before copying, so an oversized database is never copied to
            // temp.
            if (!File.Exists(dbPath)) return null;
            if (new FileInfo(dbPath).Length > maxBytes) return null;

            // A fresh GUID per call keeps concurrent scans from sharing or overwriting a temp
            // copy.
            tempPath = Path.Combine(Path.GetTempPath(), "ktpac-sqlite-" + Guid.NewGuid().ToString("N") + ".db");
            // Working on a copy leaves the vendor's live database and its locks untouched by the
            // scan.
            File.Copy(dbPath, tempPath, true);

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = tempPath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                // Unpooled, so disposing closes the file and the delete below can remove it.
                Pooling = false,
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // Any exception thrown by work is swallowed and turned into null, so callers cannot
            // tell a failing query from a missing file.
            return work(connection);
        }
        catch
        {
            return null;
        }
        finally
        {
            // tempPath is only set once copying starts, so early returns delete nothing.
            if (tempPath != null)
            {
                // The connection is disposed before finally runs, so the copy is not held open
                // during deletion; a failed delete is ignored.
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Reads the whole file as text, or returns null when it is larger than
    /// `maxBytes` or cannot be read.
    /// </summary>
    public static string? ReadAllTextBounded(string path, long maxBytes = MaxConfigBytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Length is checked on the open stream, so the file measured is the same one read.
            if (stream.Length > maxBytes) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recursive file search that skips inaccessible entries and reparse points.
    /// Returns an empty array on failure.
    /// </summary>
    public static string[] EnumerateFilesSafe(string root, string searchPattern)
    {
        try
        {
            return Directory.GetFiles(root, searchPattern, CreateOptions());
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Same as EnumerateFilesSafe, and also reports the reparse-point directories
    /// that the search skipped.
    /// </summary>
    public static string[] EnumerateFilesSafe(string root, string searchPattern, out ReparseSkips skipped)
    {
        string[] files = EnumerateFilesSafe(root, searchPattern);
        // Reparse directories are found in a second walk, separate from the file search, so the
        // two results may differ if the tree changes in between.
        skipped = FindSkippedReparsePoints(root);
        return files;
    }

    private static ReparseSkips FindSkippedReparsePoints(string root)
    {
        // The root is included so that reparse points directly under it are counted too.
        var directories = new List<string> { root };
        try
        {
            directories.AddRange(Directory.GetDirectories(root, "*", CreateOptions()));
        }
        catch { }

        var names = new List<string>();
        int count = 0;
        foreach (string directory in directories)
        {
            string[] children;
            try
            {
                // Non-recursive on purpose: each directory from the recursive list is checked for
                // its own direct children only.
                children = Directory.GetDirectories(directory);
            }
            catch
            {
                continue;
            }

            foreach (string child in children)
            {
                try
                {
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) continue;
                }
                catch
                {
                    continue;
                }

                count++;
                if (names.Count < MaxReportedSkipNames)
                {
                    // Paths are relative to root with forward slashes and a trailing slash, e.g.
                    // "a/b/".
                    names.Add(Path.GetRelativePath(root, child).Replace('\\', '/') + "/");
                }
            }
        }
        return new ReparseSkips(count, names);
    }

    /// <summary>
    /// Recursive file search capped at `max` results. The flag is true when the
    /// cap cut the search short.
    /// </summary>
    public static (string[] Files, bool Truncated) EnumerateFilesBounded(string root, string searchPattern, int max)
    {
        try
        {
            var files = new List<string>();
            foreach (string file in Directory.EnumerateFiles(root, searchPattern, CreateOptions()))
            {
                // Truncated is only reported when one more file exists past the cap, so exactly
                // max files returns false.
                if (files.Count >= max) return (files.ToArray(), true);
                files.Add(file);
            }
            return (files.ToArray(), false);
        }
        catch
        {
            // On error the partial list is discarded and the empty result is not flagged as
            // truncated.
            return (Array.Empty<string>(), false);
        }
    }

    private static EnumerationOptions CreateOptions() => new EnumerationOptions
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    internal readonly record struct ReparseSkips(int Count, IReadOnlyList<string> Names);
}
