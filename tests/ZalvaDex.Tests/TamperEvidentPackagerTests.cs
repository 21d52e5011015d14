using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Tests;

/// <summary>
/// xUnit makes a fresh instance per test, so each test gets its own temp folder and random 32-byte
/// key.
/// </summary>
public class TamperEvidentPackagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zdx-pkg-").FullName;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static SessionData Session()
    {
        var session = new SessionData { SteamId = "76561198000000001", SessionStart = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc) };
        session.SnapTapViolations.Add(new SOCDViolation { TimestampMs = 10, KeyReleased = OpposingKeys.VK_A, KeyPressed = OpposingKeys.VK_D, GapMicroseconds = 150 });
        session.KnownCheatProcesses.Add("aimbot.exe");
        return session;
    }

    /// <summary>Packages a session with input and mouse events and returns the decrypted zip.</summary>
    private byte[] Package(SessionData session, out string stagedPath)
    {
        // The config is written under game_configs/user and read back under the key
        // "user/config.cfg".
        var tempDir = Path.Combine(_dir, "scan");
        Directory.CreateDirectory(Path.Combine(tempDir, "game_configs", "user"));
        File.WriteAllText(Path.Combine(tempDir, "game_configs", "user", "config.cfg"), "sensitivity \"2.5\"\n");
        var input = new List<InputEvent> { new() { TimestampMs = 1, VirtualKey = OpposingKeys.VK_W, IsKeyDown = true }, new() { TimestampMs = 90, VirtualKey = OpposingKeys.VK_W } };
        var mouse = new List<MouseEvent> { new() { TimestampMs = 5, Type = MouseEventType.LeftDown, X = 3, Y = 4 }, new() { TimestampMs = 6, Type = MouseEventType.Wheel, WheelDelta = 120 } };
        stagedPath = TamperEvidentPackager.PackageEncrypted(session, _key, _dir, tempDir, input, mouse, null, 80, null);
        // Only the returned bytes are decrypted; the staged file on disk stays encrypted.
        return TamperEvidentPackager.DecryptContainer(File.ReadAllBytes(stagedPath), _key);
    }

    private string WriteZip(byte[] zip)
    {
        var path = Path.Combine(_dir, Guid.NewGuid() + ".zip");
        File.WriteAllBytes(path, zip);
        return path;
    }

    /// <summary>Checks the manifest hmac as the receiving side does, from its fileHashes.</summary>
    private static bool HmacChecks(byte[] zipBytes, byte[] key)
    {
        using var zip = new ZipArchive(new MemoryStream(zipBytes));
        using var doc = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
        // The hmac covers only the fileHashes map: each entry becomes "name:hash\n", sorted by
        // ordinal name, so "B" sorts before "a", and the result is lowercase hex.
        var signed = string.Concat(doc.RootElement.GetProperty("fileHashes").EnumerateObject()
            .OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => p.Name + ":" + p.Value.GetString() + "\n"));
        var expected = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(signed)));
        return doc.RootElement.GetProperty("hmac").GetString() == expected;
    }

    [Fact]
    public void PackagedSession_DecryptsAndReadsBackWhole()
    {
        var session = Session();
        var zip = Package(session, out var staged);

        Assert.Equal(TamperEvidentPackager.GetStagedZipPath(session, _dir), staged);
        Assert.Matches(@"ELLEREL_AC_.*\.zip$", Path.GetFileName(staged));
        Assert.True(TamperEvidentPackager.LooksEncrypted(File.ReadAllBytes(staged).AsSpan(0, 4)));

        var read = SessionBundleReader.ReadFromZip(WriteZip(zip))!;
        Assert.Equal([1d, 90d], read.RawInputEvents.Select(e => e.TimestampMs));
        Assert.True(read.RawInputEvents[0].IsKeyDown);
        Assert.Equal([MouseEventType.LeftDown, MouseEventType.Wheel], read.RawMouseEvents.Select(e => e.Type));
        Assert.Equal(120, read.RawMouseEvents[1].WheelDelta);
        Assert.Equal(150, Assert.Single(read.SnapTapViolations).GapMicroseconds);
        Assert.Equal(["aimbot.exe"], read.KnownCheatProcesses);
        Assert.Equal(session.SteamId, read.SteamId);
        Assert.Equal(session.SessionStart, read.SessionStart);
        Assert.Equal("sensitivity \"2.5\"\n", read.GameConfigContents["user/config.cfg"]);
        // Telemetry was not recorded, so its entry is absent rather than unreadable.
        Assert.Equal(MouseTelemetryStatus.Absent, read.MouseTelemetry!.Status);

        var integrity = read.BundleIntegrity!;
        Assert.Equal(AuthenticationService.ClientVersion, integrity.ClaimedClientVersion);
        Assert.Empty(integrity.MissingRequired);
        Assert.Empty(integrity.HashMismatches);
        Assert.Empty(integrity.ListedButAbsent);
        Assert.False(integrity.VersionUnderstated);
    }

    [Fact]
    public void ChangedEntryByte_IsAHashMismatch()
    {
        var zipBytes = Package(Session(), out _);
        using var ms = new MemoryStream();
        ms.Write(zipBytes);
        // Update mode rewrites the entry in place; flipping the low bit of the first byte keeps
        // its length, so only its hash can differ.
        using var zip = new ZipArchive(ms, ZipArchiveMode.Update);
        using (var s = zip.GetEntry("input_log.jsonl")!.Open())
        {
            var first = s.ReadByte();
            s.Position = 0;
            s.WriteByte((byte)(first ^ 1));
        }

        var result = BundleIntegrityChecker.Inspect(zip, AuthenticationService.ClientVersion);
        Assert.Equal(["input_log.jsonl"], result.HashMismatches);
    }

    [Fact]
    public void RedactedPeripheralConfig_KeepsTheHashOfTheScannedFile_AndIsNoMismatch()
    {
        // The manifest holds the hash of the unredacted text while the entry holds the redacted
        // one, and Inspect must not report that pair.
        const string entry = "peripheral_configs/SteelSeries GG/config.yaml";
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream alive after the writing archive is disposed, which finishes
        // the zip before it is reopened for reading.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                w.Write(JsonSerializer.Serialize(new { fileHashes = new Dictionary<string, string> { [entry] = Convert.ToHexStringLower(SHA256.HashData("password: hunter2"u8)) } }));
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
                w.Write("password: [REDACTED]");
        }
        using var read = new ZipArchive(ms);
        Assert.Empty(BundleIntegrityChecker.Inspect(read, "0.7.5").HashMismatches);
    }

    [Fact]
    public void ManifestHmac_ChecksOnlyWithItsKey_AndRekeyMovesItToTheNewKey()
    {
        var zip = Package(Session(), out _);
        var other = RandomNumberGenerator.GetBytes(32);
        Assert.True(HmacChecks(zip, _key));
        Assert.False(HmacChecks(zip, other));

        // Rekeying replaces only the hmac; the file hashes must still match the entries.
        var rekeyed = TamperEvidentPackager.RekeyManifestHmac(zip, other);
        Assert.True(HmacChecks(rekeyed, other));
        Assert.False(HmacChecks(rekeyed, _key));
        using var archive = new ZipArchive(new MemoryStream(rekeyed));
        Assert.Empty(BundleIntegrityChecker.Inspect(archive, AuthenticationService.ClientVersion).HashMismatches);
    }

    [Fact]
    public void Container_OpensOnlyWithItsKey()
    {
        var container = TamperEvidentPackager.EncryptContainer("PK\x03\x04 zip"u8.ToArray(), _key);
        Assert.True(TamperEvidentPackager.LooksEncrypted(container.AsSpan(0, 4)));
        // A plain zip's local-header signature must not be taken as a container.
        Assert.False(TamperEvidentPackager.LooksEncrypted("PK\x03\x04"u8));
        Assert.Equal("PK\x03\x04 zip"u8.ToArray(), TamperEvidentPackager.DecryptContainer(container, _key));
        // ThrowsAny also accepts exceptions derived from CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => TamperEvidentPackager.DecryptContainer(container, RandomNumberGenerator.GetBytes(32)));
    }

    /// <summary>
    /// Blank lines are skipped and CRLF is accepted; one record with a member makes the stream
    /// count nothing, and whitespace inside braces does not count as empty.
    /// </summary>
    [Theory]
    [InlineData("{}\n\n{}\r\n{}", 3)]
    [InlineData("{}\n{\"a\":1}\n", 0)]
    [InlineData("{ }\n", 0)]
    public void MemberlessScan_CountsOnlyStreamsOfEmptyRecords(string stream, int expected)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry("mouse_motion.jsonl").Open()))
            w.Write(stream);
        using var read = new ZipArchive(ms);

        var found = MemberlessArtifactScanner.Scan(read);
        Assert.Equal(expected, found.Sum(a => a.RecordCount));
    }
}
