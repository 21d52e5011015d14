namespace ZalvaDex.Core.Services;

/// <summary>
/// Names and per-lump checksums for a WAD3 resource file.
///
/// A whole-file digest catches a texture swap; it also flags every honest update of the
/// map pack. Lump checksums are what let review separate the two, and a lump-level list
/// shows which textures were in each state without anyone redistributing the maps.
///
/// Format: the 12-byte header ("WAD3", lump count, directory offset), then a directory of
/// 32-byte entries — offset u32, disk size u32, uncompressed size u32, type u8,
/// compression u8, padding u16, 16-byte NUL-padded name. Stored lumps (compression 0) are
/// the common case for textures; compressed ones are reported rather than decoded.
/// </summary>
public sealed class WadLumpDigest
{
    private const int LumpEntryBytes = 32;
    public const int MaxLumps = 8192;
    public const int MaxLumpBytes = 4 * 1024 * 1024;

    public sealed record Lump(string Name, int Size, string Sha256);

    /// <param name="Lumps">Non-null. <see cref="Parsed"/> says whether it is authoritative.</param>
    public sealed record Result(bool Parsed, string? Reason, IReadOnlyList<Lump> Lumps);

    /// <summary>
    /// Reads <paramref name="stream"/>; never throws. A file that is not a readable WAD3 yields
    /// <c>Parsed == false</c> with a reason.
    /// Preconditions: <paramref name="stream"/> non-null; should be seekable.
    /// </summary>
    public static Result Read(Stream stream)
    {
        try
        {
            return ReadCore(stream);
        }
        catch (Exception ex)
        {
            // Any failure, including an I/O error mid-read, becomes an unparsed result with only
            // the exception type name as the reason.
            return new Result(false, $"read failed: {ex.GetType().Name}", Array.Empty<Lump>());
        }
    }

    private static Result ReadCore(Stream stream)
    {
        if (!stream.CanSeek)
        {
            return new Result(false, "stream is not seekable", Array.Empty<Lump>());
        }

        long length = stream.Length;
        if (length < 12)
        {
            return new Result(false, "shorter than a WAD3 header", Array.Empty<Lump>());
        }

        stream.Position = 0;

        // ASCII is single-byte and lossless for the 16-byte name fields.
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);

        byte[] magic = reader.ReadBytes(4);
        if (magic.Length != 4 || magic[0] != (byte)'W' || magic[1] != (byte)'A' || magic[2] != (byte)'D' || magic[3] != (byte)'3')
        {
            return new Result(false, "not WAD3", Array.Empty<Lump>());
        }

        int numLumps = reader.ReadInt32();
        int dirOffset = reader.ReadInt32();

        if (numLumps < 0 || numLumps > MaxLumps)
        {
            return new Result(false, $"lump count out of range ({numLumps})", Array.Empty<Lump>());
        }

        // The offset must lie after the 12-byte header; 12 itself is allowed when the directory
        // directly follows it.
        if (dirOffset < 12 || dirOffset > length)
        {
            return new Result(false, "directory offset outside the file", Array.Empty<Lump>());
        }

        long dirBytes = (long)numLumps * LumpEntryBytes;
        // The count is capped at 8192 and widened to long, so 8192 × 32 = 262,144 bytes cannot
        // overflow before the end-of-file check.
        if (dirOffset + dirBytes > length)
        {
            return new Result(false, "directory runs past the end of the file", Array.Empty<Lump>());
        }

        var lumps = new List<Lump>(numLumps);
        using var hash = System.Security.Cryptography.SHA256.Create();
        // One streaming hash buffer, reused across lumps — no per-lump MemoryStream.
        byte[] buffer = new byte[64 * 1024];

        for (int index = 0; index < numLumps; index++)
        {
            // Each entry is re-seeked by index because hashing the previous lump moved the stream
            // away from the directory.
            stream.Position = dirOffset + (long)index * LumpEntryBytes;

            int position = reader.ReadInt32();
            int size = reader.ReadInt32();
            reader.ReadInt32(); // uncompressed size
            reader.ReadByte(); // type
            byte compression = reader.ReadByte();
            reader.ReadUInt16(); // padding

            string name = DecodeName(reader.ReadBytes(16));

            // A lump that does not fit the file, or is implausibly large, is recorded as
            // unreadable rather than skipped — the directory count says it exists.
            if (position < 0 || size < 0 || (long)position + size > length)
            {
                lumps.Add(new Lump(name, size, "unreadable:bounds"));
                continue;
            }

            if (size > MaxLumpBytes)
            {
                lumps.Add(new Lump(name, size, "unreadable:oversize"));
                continue;
            }

            if (compression != 0)
            {
                lumps.Add(new Lump(name, size, "unreadable:compressed"));
                continue;
            }

            // Only a stored lump reaches here, so the bytes at its offset are the texture data
            // exactly as listed.
            stream.Position = position;

            // The same hash object serves every lump, so it is reset before each one to keep
            // digests independent.
            hash.Initialize();

            int remaining = size;
            while (remaining > 0)
            {
                int chunk = Math.Min(buffer.Length, remaining);
                int read = stream.Read(buffer, 0, chunk);
                // A zero read means the file ended early; the loop stops and the lump is marked
                // truncated instead of spinning.
                if (read <= 0)
                {
                    break;
                }

                hash.TransformBlock(buffer, 0, read, null, 0);
                remaining -= read;
            }

            // The digest is finalized even when the read stopped short, which leaves the hash
            // object ready for the next Initialize.
            hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

            lumps.Add(remaining == 0
                ? new Lump(name, size, Convert.ToHexString(hash.Hash!).ToLowerInvariant())
                : new Lump(name, size, "unreadable:truncated"));
        }

        // Parsed stays true even when some lumps are unreadable, because those are still listed by
        // name and size.
        return new Result(true, null, lumps);
    }

    private static string DecodeName(byte[] raw)
    {
        // Stops at the first NUL, printable-ASCII only — a name is an identity, so anything
        // else is shown escaped rather than passed through.
        var builder = new System.Text.StringBuilder(raw.Length);
        foreach (byte b in raw)
        {
            if (b == 0)
            {
                break;
            }

            if (b >= 32 && b < 127)
            {
                builder.Append((char)b);
            }
            else
            {
                // A non-printable byte such as 0x7f becomes "%7f", so two names that differ only
                // in such a byte stay distinct.
                builder.Append('%').Append(b.ToString("x2"));
            }
        }

        // An empty name, including one whose first byte is NUL, is shown as a fixed placeholder so
        // it is never blank.
        return builder.Length == 0 ? "(unnamed)" : builder.ToString();
    }
}
