using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Finds the evidence streams in an archive whose every line is a record with no member.
/// Names and counts, never contents.
/// </summary>
public static class MemberlessArtifactScanner
{
    // Caps per entry on records counted and lines scanned; a capped count is a lower bound.
    internal const int MaxRecordsCounted = 2000000;
    /// <summary>
    /// Lines include blank ones, so a stream of mostly blank lines stops here before reaching the
    /// record cap.
    /// </summary>
    internal const int MaxLinesScanned = 4000000;

    /// <summary>The length of one memberless record.</summary>
    private const int MemberlessRecordChars = 2;

    public static List<MemberlessArtifact> Scan(ZipArchive zip)
    {
        var artifacts = new List<MemberlessArtifact>();
        foreach (var entry in zip.Entries)
        {
            // Only .jsonl entries are read; the match ignores case, so ".JSONL" qualifies.
            if (!entry.FullName.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
                continue;
            // Any failure in one entry, whether opening, decoding or judging, drops only that
            // entry; the rest are still scanned.
            try
            {
                var found = ScanEntry(entry);
                if (found is { } a)
                    artifacts.Add(a);
            }
            catch
            {
                // An entry that cannot be read cannot be summarised.
            }
        }
        return artifacts;
    }

    private static MemberlessArtifact? ScanEntry(ZipArchiveEntry entry)
    {
        // The reader handles UTF-8 decoding, so head holds chars, not bytes, and is re-encoded
        // before judging.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        int seen = 0, scanned = 0;
        var capped = false;

        // A memberless record is exactly two characters. Blank lines are skipped; any other
        // line that is not one memberless record means the stream is not memberless at all.
        var head = new char[MemberlessRecordChars];
        var filled = 0;
        int raw;
        while ((raw = reader.Read()) >= 0)
        {
            var ch = (char)raw;

            // Both endings end a line.
            if (ch is '\n' or '\r')
            {
                // A CRLF pair is consumed as one ending, so it counts one line, not a line plus a
                // blank one.
                if (ch == '\r' && reader.Peek() == '\n') reader.Read();
                // The line cap is checked before the pending line is judged, so the line that hits
                // the cap is neither verified nor counted.
                if (++scanned >= MaxLinesScanned) { capped = true; break; }
                if (filled == 0) continue; // blank line
                // A line shorter than two characters disqualifies the whole stream, not just that
                // line.
                if (filled != head.Length) return null;
                if (!TamperEvidentPackager.IsMemberlessJson(Encoding.UTF8.GetBytes(head)))
                    return null;
                // Hitting the record cap stops the read, so lines after it are never checked and
                // the stream is reported as memberless on the records seen.
                if (++seen >= MaxRecordsCounted) { capped = true; break; }
                filled = 0; // next line
                continue;
            }

            // Rejected on the third character, so a long line is never buffered in full.
            if (filled >= head.Length) return null; // longer than a memberless record
            head[filled++] = ch;
        }

        // An unterminated final line is judged like any other.
        if (!capped && filled > 0)
        {
            // Skipped when capped, because the partial line at a cap was never completed.
            if (filled != head.Length
                || !TamperEvidentPackager.IsMemberlessJson(Encoding.UTF8.GetBytes(head)))
                return null;
            seen++;
        }

        // A capped run is a counted bound, not a true count, and is read as lower-bounded.
        return seen > 0 ? new MemberlessArtifact(entry.FullName, seen, capped) : null;
    }
}
