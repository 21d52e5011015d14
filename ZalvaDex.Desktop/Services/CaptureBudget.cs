namespace ZalvaDex.Desktop.Services
{
    /// <summary>
    /// Shared byte/file budget for read-and-send surfaces: a hard per-file
    /// ceiling, a hard aggregate cap and a file-count cap, with an optional
    /// separate budget for high-priority files.
    /// </summary>
    internal sealed class CaptureBudget
    {
        internal required int MaxFiles { get; init; }

        internal required long MaxFileBytes { get; init; }

        internal required long MaxTotalBytes { get; init; }

        /// <summary>
        /// Optional separate budget for HIGH-PRIORITY files — 0 disables.
        /// </summary>
        internal long MaxPriorityFileBytes { get; init; }
        internal long MaxPriorityTotalBytes { get; init; }
        internal int MaxPriorityFiles { get; init; }

        /// <summary>
        /// Usage counters are plain fields so callers can update them in place; nothing here
        /// synchronises them.
        /// </summary>
        internal long Bytes;
        internal int Files;
        internal long PriorityBytes;
        internal int PriorityFiles;

        /// <summary>
        /// Whether the matching cap was what stopped a partial pass
        /// (readable candidates left unexamined).
        /// </summary>
        internal bool FileCapBound;
        /// <summary>
        /// Each flag records which cap ended a pass, so a partial capture can be told apart from
        /// one that simply ran out of candidates.
        /// </summary>
        internal bool TotalBytesCapBound;
        internal bool PriorityFileCapBound;
        internal bool PriorityTotalBytesCapBound;

        /// <summary>
        /// Per-file 8 MB, aggregate 12 MB, 16 files.
        /// </summary>
        internal static CaptureBudget ForAssets() =>
            new() { MaxFileBytes = 8 * 1024 * 1024, MaxTotalBytes = 12 * 1024 * 1024, MaxFiles = 16 };

        /// <summary>
        /// DLL captures: 4 MB/file, 8 MB aggregate, 4 files; priority files
        /// 8 MB/file, 24 MB aggregate, 3 files.
        /// </summary>
        internal static CaptureBudget ForDlls() =>
            new()
            {
                MaxFileBytes = 4 * 1024 * 1024,
                MaxTotalBytes = 8 * 1024 * 1024,
                MaxFiles = 4,
                MaxPriorityFileBytes = 8 * 1024 * 1024,
                MaxPriorityTotalBytes = 24 * 1024 * 1024,
                MaxPriorityFiles = 3,
            };
    }
}
