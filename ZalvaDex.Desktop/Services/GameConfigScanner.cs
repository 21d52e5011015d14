using ZalvaDex.Core.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Path = System.IO.Path;

namespace ZalvaDex.Desktop.Services
{
    /// <summary>
    /// How the DoD install directory was chosen. The chosen path and the way
    /// it was chosen are surfaced, never silent.
    /// </summary>
    public sealed record DodResolution(string? Path, string Method, IReadOnlyList<string> Candidates)
    {
        public DodResolution(string? path, string method) : this(path, method, Array.Empty<string>()) { }
        public bool ProcessConfirmed => Method is "game_process" or "game_process_pinned" or "game_process_observed";
    }

    public class GameConfigFile
    {
        public string Filename { get; set; } = "";
        public string FullPath { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Contents { get; set; } = "";
        public long SizeBytes { get; set; }
        public DateTime LastModified { get; set; }
    }

    /// <summary>
    /// Result of walking the install for *.cfg. Coverage is part of the
    /// contract: a config that was examined must be distinguishable from one
    /// hidden in an unwalked subtree or behind a reparse-point symlink.
    /// </summary>
    public sealed class GameConfigScanResult
    {
        public List<GameConfigFile> Files { get; } = new();
        public int DirectoriesWalked { get; internal set; }
        public int UnreadableDirectories { get; internal set; }
        public int UnreadableFiles { get; internal set; }
        /// <summary>Reparse-point entries (symlinks/junctions) skipped, not followed.</summary>
        public int ReparsePointsSkipped { get; internal set; }
        public List<string> ReparsePointNames { get; } = new();
        public int OversizedFiles { get; internal set; }
        public long CollectedBytes { get; internal set; }
        /// <summary>
        /// A walk budget ran out and the walk was cut short. Distinct from a
        /// naturally exhausted install: a truncated scan must never read
        /// as "no evidence of violation".
        /// </summary>
        public bool Truncated { get; internal set; }
        public string? TruncationDetail { get; internal set; }
        /// <summary>
        /// Files set aside as known-benign shipped noise (server.cfg,
        /// listenserver.cfg …) after the security gate found them clean.
        /// Countable, never invisible.
        /// </summary>
        public int ExcludedAsNoise { get; internal set; }
        /// <summary>Excluded-by-name files the security gate re-admitted.</summary>
        public int ReadmittedBySecurity { get; internal set; }
        /// <summary>Total regular files examined by the walk.</summary>
        public int FilesExamined { get; internal set; }
        /// <summary>Security gate evaluations run, against
        /// <c>MaxGateEvaluations</c>.</summary>
        public int SecurityGatesRun { get; internal set; }
    }

    public static class GameConfigScanner
    {
        private const long MaxCfgFileBytes = 256 * 1024;
        private static readonly HashSet<string> ExcludeExact = new(StringComparer.OrdinalIgnoreCase)
        {
            "listenserver.cfg", "server.cfg", "dodserver.cfg", "banned.cfg", "listip.cfg",
            "basicdraft.cfg"
        };
        private static readonly string[] ExcludePrefixes =
            { "ktp", "tpg", "dod_", "para_", "servername", "hltvrecord", "hltvstoprecord" };
        private const long MaxCfgTotalBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Walk budgets: depth, directories, collected files and examined
        /// files are all capped, and hitting any cap marks the result
        /// truncated.
        /// </summary>
        private const int MaxScanDepth = 8;
        private const int MaxDirectories = 4096;
        private const int MaxCollectedFiles = 256;
        private const int MaxExaminedFiles = 4096;
        private const int MaxReportedSkipNames = 8;

        /// <summary>
        /// Session pin: set when a running or observed `hl.exe` resolves to a
        /// directory containing `dod\liblist.gam`.
        /// </summary>
        private static string? s_sessionPinnedDodPath;

        /// <summary>
        /// Last Half-Life executable path observed. Never treated as an
        /// install by itself — it is a hint that yields a pin only when
        /// dod\liblist.gam actually exists.
        /// </summary>
        private static string? s_gameExePathHint;

        internal static bool WouldCollectForTest(string cfgPath)
        {
            // A name outside the exclusion lists is always collected; the gate only decides for
            // excluded names.
            if (!IsExcludedName(Path.GetFileName(cfgPath))) return true;
            var dir = Path.GetDirectoryName(cfgPath);
            // Any outcome but Clean counts as collected, so Unknown (exhausted budget or capped
            // exec chain) re-admits the file just as a finding does.
            return !string.IsNullOrEmpty(dir)
                && RunSecurityGate(dir, cfgPath, text: null, new GameConfigScanResult()) != GateOutcome.Clean;
        }

        public static List<GameConfigFile> ScanConfigs()
        {
            return ScanConfigsDetailed().Files;
        }

        public static GameConfigScanResult ScanConfigsDetailed()
        {
            var dodDir = FindDodDirectory();
            // A missing or vanished install yields an empty result with Truncated false and every
            // counter zero.
            if (dodDir is null || !Directory.Exists(dodDir)) return new();
            return ScanTree(dodDir);
        }

        /// <summary>
        /// Walk the install tree for *.cfg with explicit budgets and full
        /// coverage accounting. Errors are counted, never swallowed; reparse
        /// points are counted and skipped, never followed.
        /// </summary>
        internal static GameConfigScanResult ScanTree(string dodDir)
        {
            var result = new GameConfigScanResult();
            var queue = new Queue<(string Dir, int Depth)>();
            queue.Enqueue((dodDir, 0));

            while (queue.Count > 0)
            {
                // Checked before the dequeue, so the reported unwalked count includes the
                // directory that would have been walked next.
                if (result.DirectoriesWalked >= MaxDirectories)
                {
                    result.Truncated = true;
                    // The ??= keeps the first cause; a later budget hit never overwrites it.
                    result.TruncationDetail ??= $"directory budget ({MaxDirectories}) exhausted with {queue.Count} unwalked";
                    break;
                }

                var (dir, depth) = queue.Dequeue();
                result.DirectoriesWalked++;

                try
                {
                    // Files in this directory first — a file-cap truncation
                    // must prefer the shallow, high-signal configs.
                    foreach (var cfgPath in Directory.EnumerateFiles(dir, "*.cfg", SearchOption.TopDirectoryOnly))
                    {
                        // Both file caps are tested before FilesExamined is incremented, so
                        // FilesExamined never exceeds MaxExaminedFiles and a file stopped here is
                        // not counted as examined.
                        if (result.Files.Count >= MaxCollectedFiles)
                        {
                            result.Truncated = true;
                            result.TruncationDetail ??= $"file budget ({MaxCollectedFiles}) exhausted";
                            break;
                        }
                        // Examined files include oversized, reparse-point, noise and unreadable
                        // files, so this cap can bind long before MaxCollectedFiles does.
                        if (result.FilesExamined >= MaxExaminedFiles)
                        {
                            result.Truncated = true;
                            result.TruncationDetail ??= $"examined-file budget ({MaxExaminedFiles}) exhausted";
                            break;
                        }
                        result.FilesExamined++;
                        CollectCfg(dodDir, cfgPath, result);
                    }

                    // Files at the depth limit are still collected; only descent stops. Truncation
                    // is flagged only when a subdirectory actually exists below, so a leaf at
                    // depth 8 is not a truncation.
                    if (depth >= MaxScanDepth)
                    {
                        if (Directory.EnumerateDirectories(dir).Any())
                        {
                            result.Truncated = true;
                            // First cause wins.
                            result.TruncationDetail ??= $"depth budget ({MaxScanDepth}) hit at {RelativeName(dodDir, dir)}";
                        }
                        continue;
                    }

                    // Breadth-first order via the queue means the directory budget is spent on
                    // shallow levels first.
                    foreach (var subDir in Directory.EnumerateDirectories(dir))
                    {
                        try
                        {
                            // Reparse point (symlink/junction/mount): never
                            // followed — an install tree must not reach out of
                            // itself, and a link cycle would be unbounded
                            // otherwise. Counted so coverage reporting can say
                            // a subtree was deliberately not walked.
                            if ((File.GetAttributes(subDir) & FileAttributes.ReparsePoint) != 0)
                            {
                                result.ReparsePointsSkipped++;
                                if (result.ReparsePointNames.Count < MaxReportedSkipNames)
                                    result.ReparsePointNames.Add(RelativeName(dodDir, subDir) + "/");
                                continue;
                            }
                            // Subdirectories are enqueued without a visited set; termination
                            // relies on skipping reparse points and on the depth and directory
                            // caps.
                            queue.Enqueue((subDir, depth + 1));
                        }
                        catch
                        {
                            result.UnreadableDirectories++;
                        }
                    }
                }
                catch
                {
                    result.UnreadableDirectories++;
                }
            }

            return result;
        }

        private static void CollectCfg(string dodDir, string cfgPath, GameConfigScanResult result)
        {
            try
            {
                var fileInfo = new FileInfo(cfgPath);
                // Symlinked files are counted like symlinked directories and never read, so a link
                // cannot pull content from outside the install.
                if ((fileInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    result.ReparsePointsSkipped++;
                    if (result.ReparsePointNames.Count < MaxReportedSkipNames)
                        result.ReparsePointNames.Add(RelativeName(dodDir, cfgPath));
                    return;
                }

                // Byte budget fails closed twice: the per-file size check
                // bounds the read, the aggregate check bounds the walk.
                if (fileInfo.Length > MaxCfgFileBytes)
                {
                    result.OversizedFiles++;
                    return;
                }
                // With the 8 MB aggregate and 256 KB per-file caps, at least 32 maximum-size files
                // fit before this trips. A file refused here is also counted as oversized, while
                // later smaller files may still fit.
                if (result.CollectedBytes + fileInfo.Length > MaxCfgTotalBytes)
                {
                    result.Truncated = true;
                    result.TruncationDetail ??= $"aggregate size budget ({MaxCfgTotalBytes} bytes) exhausted";
                    result.OversizedFiles++;
                    return;
                }

                // Reading and decoding happen before the exclusion check because the gate needs
                // the text; invalid UTF-8 bytes decode to replacement characters rather than
                // failing.
                var bytes = SharedFileReader.ReadAllBytes(cfgPath);
                var text = Encoding.UTF8.GetString(bytes);

                if (IsExcludedName(Path.GetFileName(cfgPath)))
                {
                    // Excluded by NAME, but a name is not evidence of
                    // innocence: the security gate checks the text.
                    var outcome = RunSecurityGate(dodDir, cfgPath, text, result);
                    if (outcome == GateOutcome.Clean)
                    {
                        // A clean excluded file is neither collected nor charged against
                        // CollectedBytes.
                        result.ExcludedAsNoise++;
                        return;
                    }
                    if (outcome == GateOutcome.Unknown)
                    {
                        // A file the gate could not fully examine is
                        // collected, and the result must say it was only
                        // partially examined.
                        result.Truncated = true;
                        result.TruncationDetail ??= "security gate budget exhausted at " + RelativeName(dodDir, cfgPath) + "; excluded files collected unexamined";
                    }
                    // Counts both real findings and Unknown outcomes, because either one re-admits
                    // the file.
                    result.ReadmittedBySecurity++;
                }

                // Secret-shaped material is redacted BEFORE submission, and
                // the hash covers the SENT bytes. The local file is never
                // modified.
                var sent = SecretRedactor.Redact(text);
                var sentBytes = Encoding.UTF8.GetBytes(sent);
                var hash = Convert.ToHexStringLower(SHA256.HashData(sentBytes));
                // The budget is charged with the original on-disk byte count, not the length after
                // redaction; SizeBytes follows the same rule.
                result.CollectedBytes += bytes.Length;
                result.Files.Add(new GameConfigFile
                {
                    Filename = RelativeName(dodDir, cfgPath),
                    FullPath = cfgPath,
                    Sha256 = hash,
                    Contents = sent,
                    SizeBytes = bytes.Length,
                    LastModified = File.GetLastWriteTimeUtc(cfgPath)
                });
            }
            catch
            {
                // Any failure, including a file deleted mid-walk or a locked read, leaves the file
                // out of Files and counts it here.
                result.UnreadableFiles++;
            }
        }

        /// <summary>Outcome of the security gate for an excluded-by-name file.</summary>
        private enum GateOutcome { Clean, Finding, Unknown }

        // The security gate's budgets: exec-chain files followed per gate,
        // and gate evaluations per scan.
        private const int MaxGateExecChainFiles = 32;
        /// <summary>
        /// Once 512 gate runs have been spent, every later excluded file returns Unknown without
        /// scanning and is collected unexamined.
        /// </summary>
        private const int MaxGateEvaluations = 512;

        /// <summary>
        /// Runs the bind detectors on a file excluded by name. Findings gate
        /// the file back in; a capped exec chain or an exhausted evaluation
        /// budget yields Unknown.
        /// </summary>
        private static GateOutcome RunSecurityGate(string root, string cfgPath, string? text, GameConfigScanResult result)
        {
            // Budget check BEFORE the counter write.
            if (result.SecurityGatesRun >= MaxGateEvaluations) return GateOutcome.Unknown;
            // Counted before either layer runs, so a gate that throws still consumes budget.
            result.SecurityGatesRun++;
            bool chainCapped = false;
            // Primary layer: the file-form bind classifier.
            try
            {
                // text may be null here (the test path); the scanner is handed the null as is,
                // while the second layer reads the file itself.
                var findings = ConfigBindSecurityScanner.ScanFiles(root, new[] { cfgPath }, text, MaxGateExecChainFiles,
                    out chainCapped);
                // A finding returns before the second layer runs, so chainCapped matters only when
                // the first layer found nothing.
                if (findings.Count > 0) return GateOutcome.Finding;
            }
            catch { /* the second layer stays armed below */ }
            // Second layer: the RawInputStreamAnalyzer recoil/macro-loop
            // walkers. This gate uses findings only.
            try
            {
                // If the first layer threw, chainCapped may still be false, so a failure in both
                // layers reads as Clean.
                text ??= Encoding.UTF8.GetString(SharedFileReader.ReadAllBytes(cfgPath));
                var configContents = new Dictionary<string, string> { [Path.GetFileName(cfgPath)] = text };
                if (RawInputStreamAnalyzer.FindRecoilScripts(configContents).Count > 0
                    || RawInputStreamAnalyzer.FindMacroLoopScripts(configContents).Count > 0)
                    return GateOutcome.Finding;
            }
            catch { }
            // A capped exec chain with no findings is Unknown rather than Clean, because part of
            // the chain went unread.
            return chainCapped ? GateOutcome.Unknown : GateOutcome.Clean;
        }

        private static bool IsExcludedName(string filename)
        {
            if (ExcludeExact.Contains(filename)) return true;
            foreach (var prefix in ExcludePrefixes)
            {
                // Prefixes are matched case-insensitively against the bare file name only, so a
                // "dod_" file in any subdirectory is excluded too.
                if (filename.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string RelativeName(string dodDir, string fullPath)
        {
            // Separators are normalised to "/" so reported names match across platforms.
            return Path.GetRelativePath(dodDir, fullPath).Replace('\\', '/');
        }

        public static string? FindDodDirectory()
        {
            return FindDodDirectoryDetailed().Path;
        }

        /// <summary>
        /// Resolve the DoD install directory.
        ///
        /// Order:
        ///   1. process-resolved: a running `hl.exe` whose executable maps to
        ///      `dod\liblist.gam`. Sets the session pin.
        ///   2. the session pin, if set.
        ///   3. process-observed: the last `hl.exe` path observation,
        ///      accepted only with `dod\liblist.gam` on disk. Sets the pin.
        ///   4. unique `dod\liblist.gam` install across the Steam libraries.
        ///   5. several → most recently played wins
        ///      [config.cfg LastWriteTimeUtc, else directory write time],
        ///      ties broken by path order.
        ///   6. drive scan of common layouts.
        ///   7. fallback — first library path carrying `dod\` without
        ///      liblist.gam, else not found.
        /// </summary>
        public static DodResolution FindDodDirectoryDetailed()
        {
            // 1+2. Running or previously pinned game process.
            var runningDod = TryGetRunningGameDodPath();
            if (runningDod is not null)
            {
                // A running process always overrides an existing pin, so switching installs
                // mid-session updates the pin.
                s_sessionPinnedDodPath = runningDod;
                return new DodResolution(runningDod, "game_process", EnumerateInstalls());
            }
            // The pin outlives the process; it persists until ResetSessionPin clears it, even
            // after the game exits.
            if (s_sessionPinnedDodPath is not null)
            {
                return new DodResolution(s_sessionPinnedDodPath, "game_process_pinned", EnumerateInstalls());
            }
            // 3. Observed `hl.exe` path.
            var observed = PinnedFromObservedGame();
            if (observed is not null)
            {
                s_sessionPinnedDodPath = observed;
                return new DodResolution(observed, "game_process_observed", EnumerateInstalls());
            }

            // Holds only the first dod folder without liblist.gam; it is used solely when no
            // install is found by any other step.
            string? liblistMatch = null;
            var liblistCandidates = new List<string>();
            foreach (var libPath in GetSteamLibraryPaths())
            {
                var dodPath = Path.Combine(libPath, "steamapps", "common", "Half-Life", "dod");
                if (!Directory.Exists(dodPath)) continue;
                if (File.Exists(Path.Combine(dodPath, "liblist.gam")))
                    liblistCandidates.Add(dodPath);
                else if (liblistMatch is null)
                    liblistMatch = dodPath;
            }

            // 4+5. Unique liblist install, or ambiguity → most recently played.
            if (liblistCandidates.Count == 1)
                return new DodResolution(liblistCandidates[0], "steam_library", liblistCandidates);
            if (liblistCandidates.Count > 1)
            {
                var winner = liblistCandidates
                    .OrderByDescending(LastPlayedUtc)
                    .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .First();
                return new DodResolution(winner, "steam_library_ambiguous", liblistCandidates);
            }

            // 6. Drive scan.
            var scanned = TryDriveScan();
            // A drive-scan hit reports the library candidates; here that list is always empty,
            // since any candidate would have returned earlier.
            if (scanned is not null) return new DodResolution(scanned, "drive_scan", liblistCandidates);

            // 7. Fallback: dod\ present but no liblist (or nothing anywhere).
            return new DodResolution(liblistMatch, liblistMatch is null ? "not_found" : "no_liblist_fallback",
                liblistCandidates);
        }

        /// <summary>
        /// Clear the session pin and the observed path hint so a new
        /// resolution pass can re-learn.
        /// </summary>
        public static void ResetSessionPin()
        {
            s_sessionPinnedDodPath = null;
            // Volatile write pairs with the Volatile.Read in PinnedFromObservedGame; the pin
            // itself is written without it.
            Volatile.Write(ref s_gameExePathHint, null);
        }

        /// <summary>
        /// Record the last Half-Life executable path observed. A hint only:
        /// <see cref="PinnedFromObservedGame"/> requires `dod\liblist.gam`
        /// before it may act as a pin.
        /// </summary>
        public static void NoteRunningGameExePath(string? exePath)
        {
            // A null or empty observation never clears an earlier hint; only ResetSessionPin does.
            if (!string.IsNullOrEmpty(exePath))
                Volatile.Write(ref s_gameExePathHint, exePath);
        }

        /// <summary>
        /// Pin derived from the last `hl.exe` path when its parent directory
        /// carries `dod\liblist.gam`. Never throws; returns null on any doubt.
        /// </summary>
        private static string? PinnedFromObservedGame()
        {
            var exe = Volatile.Read(ref s_gameExePathHint);
            if (string.IsNullOrEmpty(exe)) return null;
            try
            {
                var exeDir = Path.GetDirectoryName(exe);
                if (exeDir is null) return null;
                var dodDir = Path.Combine(exeDir, "dod");
                // The hint is never turned into a pin without liblist.gam existing at the moment
                // of resolution.
                return File.Exists(Path.Combine(dodDir, "liblist.gam")) ? dodDir : null;
            }
            catch { return null; }
        }

        /// <summary>Existing, liblist-admitted installs across all libraries.</summary>
        private static List<string> EnumerateInstalls()
        {
            var result = new List<string>();
            foreach (var libPath in GetSteamLibraryPaths())
            {
                var dodPath = Path.Combine(libPath, "steamapps", "common", "Half-Life", "dod");
                if (Directory.Exists(dodPath) && File.Exists(Path.Combine(dodPath, "liblist.gam")))
                    result.Add(dodPath);
            }
            return result;
        }

        /// <summary>
        /// config.cfg mtime, falling back to the directory's write time when
        /// config.cfg is absent. Never throws: a candidate with no readable
        /// mtime sorts last under descending order.
        /// </summary>
        private static DateTime LastPlayedUtc(string dodPath)
        {
            try
            {
                var config = Path.Combine(dodPath, "config.cfg");
                if (File.Exists(config)) return File.GetLastWriteTimeUtc(config);
                return Directory.GetLastWriteTimeUtc(dodPath);
            }
            catch
            {
                // Unreadable candidates return DateTime.MinValue so they lose to any readable time
                // and fall back to path order among themselves.
                return DateTime.MinValue;
            }
        }

        private static List<string> GetSteamLibraryPaths()
        {
            var paths = new List<string>();

            if (OperatingSystem.IsWindows())
            {
                // Read Steam install path from registry.
                try
                {
                    // The 32-bit view of the key is tried first, and the native view only if it is
                    // absent.
                    using var steamKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                        ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
                    if (steamKey?.GetValue("InstallPath") is string installPath && Directory.Exists(installPath))
                        paths.Add(installPath);
                }
                catch { }

                // Common default locations
                var defaultPaths = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
                    @"C:\Steam"
                };
                foreach (var p in defaultPaths)
                {
                    // Contains is ordinal and case-sensitive, so the same folder spelled with
                    // different case can appear twice.
                    if (Directory.Exists(p) && !paths.Contains(p))
                        paths.Add(p);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var steamPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support", "Steam");
                if (Directory.Exists(steamPath)) paths.Add(steamPath);
            }

            // Parse libraryfolders.vdf for additional library locations
            foreach (var basePath in paths.ToArray())
            {
                var vdfPath = Path.Combine(basePath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdfPath))
                {
                    try
                    {
                        var content = SharedFileReader.ReadAllText(vdfPath);
                        // Format: "path"  "D:\\SteamLibrary"
                        var matches = Regex.Matches(content, @"""path""\s+""([^""]+)""");
                        foreach (Match match in matches)
                        {
                            // vdf escapes backslashes as doubled pairs, so "D:\\\\SteamLibrary"
                            // becomes "D:\\SteamLibrary".
                            var libPath = match.Groups[1].Value.Replace("\\\\", "\\");
                            if (Directory.Exists(libPath) && !paths.Contains(libPath))
                                paths.Add(libPath);
                        }
                    }
                    catch { }
                }
            }

            return paths;
        }

        /// <summary>
        /// Return the dod dir of a running `hl.exe` whose executable path is
        /// resolvable and carries `dod\liblist.gam`.
        /// </summary>
        private static string? TryGetRunningGameDodPath()
        {
            if (!OperatingSystem.IsWindows()) return null;

            try
            {
                foreach (var p in Process.GetProcessesByName("hl"))
                {
                    try
                    {
                        // Any return but Ok is taken as failure and that instance is skipped.
                        if (Interop.ProcessNameResolver.TryResolvePath((uint)p.Id, out var exePath) != Interop.ProcessNameResolver.Status.Ok)
                            continue;
                        var exeDir = Path.GetDirectoryName(exePath);
                        if (exeDir is null) continue;
                        var dodDir = Path.Combine(exeDir, "dod");
                        if (File.Exists(Path.Combine(dodDir, "liblist.gam")))
                            return dodDir;
                    }
                    catch { /* one uninspectable instance != whole detector dead */ }
                    finally { p.Dispose(); }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Probe all ready fixed drives for the DoD install dir that the
        /// registry / VDF probes missed. Probes common layouts: ROOT\Steam\,
        /// ROOT\SteamLibrary\, ROOT\Games\Steam\, ROOT\Program Files (x86)\Steam\.
        /// </summary>
        private static string? TryDriveScan()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                var drives = DriveInfo.GetDrives();
                foreach (var d in drives)
                {
                    // Removable, network and not-ready drives are skipped so the probe never waits
                    // on slow media.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // Cheap shallow probes — no recursive enumeration.
                    var candidateLayouts = new[]
                    {
                        "Steam",
                        "SteamLibrary",
                        "Games\\Steam",
                        @"Program Files (x86)\Steam",
                    };
                    foreach (var layout in candidateLayouts)
                    {
                        try
                        {
                            // Only fixed paths are probed: at most four existence checks per
                            // drive, with no enumeration.
                            var probe = Path.Combine(d.RootDirectory.FullName, layout, "steamapps", "common", "Half-Life", "dod");
                            if (File.Exists(Path.Combine(probe, "liblist.gam")))
                                return probe;
                        }
                        catch { /* per-layout invalid drive surface */ }
                    }
                }
            }
            catch { /* whole-pass defense */ }
            return null;
        }
    }
}
