/*
 * Reads a file's bytes, text or SHA-256 hash while another process may still have it open for
 * writing. Each method opens its own read-only shared stream and disposes it before returning.
 */
using System.Security.Cryptography;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Opens files with FileShare.ReadWrite, because these files are often held open by the game.
/// </summary>
public static class SharedFileReader
{
    public static byte[] ReadAllBytes(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    public static string ReadAllText(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A byte order mark in the file, if present, overrides the UTF-8 default.
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return sr.ReadToEnd();
    }

    public static string HashSha256(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }
}
