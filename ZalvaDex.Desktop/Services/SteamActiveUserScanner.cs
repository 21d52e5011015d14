using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Records who the client believed was signed into Steam, at one moment around session start.
/// </summary>
public static class SteamActiveUserScanner
{
    private const string ActiveProcessKey = "Software\\Valve\\Steam\\ActiveProcess";
    private const string SteamKey = "Software\\Valve\\Steam";

    /// <summary>
    /// Captures a 15 to 20 digit SteamID64 key and the body of its block; the body excludes braces,
    /// so only blocks without nested blocks match.
    /// </summary>
    private static readonly Regex UserBlock = new(
        "\"(\\d{15,20})\"\\s*\\{([^{}]*)\\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex MostRecentFlag = new(
        "\"MostRecent\"\\s*\"1\"",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Reads the active Steam user. Never throws; the outcome is in <see cref="SteamActiveUser.ScanStatus"/>.</summary>
    public static SteamActiveUser Scan()
    {
        var result = new SteamActiveUser { ScanTime = DateTime.UtcNow };

        if (!OperatingSystem.IsWindows())
        {
            result.ScanStatus = "unsupported_platform";
            return result;
        }

        try
        {
            // An Ok outcome wins outright; NoUserSignedIn and Missing both still try the vdf file
            // and only shape the final status.
            var registry = TryReadActiveUser(out var registryAccountId);
            if (registry == RegistryOutcome.Ok)
            {
                result.AccountId = registryAccountId;
                result.SteamId = RenderSteamId(registryAccountId);
                result.Source = "registry_active_user";
                result.ScanStatus = "success";
                return result;
            }

            // Falls through whatever the registry said: loginusers.vdf, where Steam stores its most recent remembered login,
            // is the next place to look.
            var steamRoot = TryFindSteamRoot();
            var vdf = ReadMostRecentLogin(steamRoot);
            if (vdf.AccountId is > 0)
            {
                result.AccountId = vdf.AccountId.Value;
                result.SteamId = RenderSteamId(vdf.AccountId.Value);
                result.Source = "loginusers_vdf";
                result.ScanStatus = "success";
                return result;
            }

            // Ambiguous is reported instead of a missing registry value, because picking either
            // account could name the wrong player.
            if (vdf.Ambiguous)
            {
                result.ScanStatus = "vdf_ambiguous";
                return result;
            }

            // The registry outcome takes precedence: a zero ActiveUser reports no_active_user even
            // when Steam's folder is also missing.
            result.ScanStatus = registry == RegistryOutcome.NoUserSignedIn ? "no_active_user"
                              : steamRoot == null                       ? "steam_not_found"
                                                                        : "registry_value_missing";
            return result;
        }
        catch (Exception ex)
        {
            result.ScanStatus = "exception";
            result.ScanError = ex.GetType().Name + ": " + ex.Message;
            return result;
        }
    }

    private enum RegistryOutcome { Ok, NoUserSignedIn, Missing }

    private static RegistryOutcome TryReadActiveUser(out uint accountId)
    {
        accountId = 0;

        if (!OperatingSystem.IsWindows()) return RegistryOutcome.Missing;

        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ActiveProcessKey);
        if (key == null) return RegistryOutcome.Missing;

        // ActiveUser is a REG_DWORD.
        if (key.GetValue("ActiveUser") is not int raw) return RegistryOutcome.Missing;

        // The DWORD arrives as a signed int, so account ids at or above 2^31 are negative here;
        // the unchecked cast restores the full unsigned value.
        accountId = unchecked((uint)raw);
        // Zero means Steam is running with no one signed in, which differs from the value being
        // absent.
        return accountId == 0 ? RegistryOutcome.NoUserSignedIn : RegistryOutcome.Ok;
    }

    private static string? TryFindSteamRoot()
    {
        if (!OperatingSystem.IsWindows()) return null;

        // SteamPath first, because the client records where it started Steam from.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SteamKey);
            if (key?.GetValue("SteamPath") is string path && !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                return path;
        }
        catch
        {
            // continue to the fallbacks
        }

        try
        {
            // The WOW6432Node path is tried first because a 32-bit installer writes there on
            // 64-bit Windows.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Valve\\Steam")
                            ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valve\\Steam");
            if (key?.GetValue("InstallPath") is string path && !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                return path;
        }
        catch
        {
            // continue to the fallbacks
        }

        // Last resort default install folders, checked in order; the first existing one wins.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
            @"C:\Steam",
        };
        foreach (var candidate in candidates)
            if (Directory.Exists(candidate)) return candidate;

        return null;
    }

    private static VdfLogin ReadMostRecentLogin(string? steamRoot)
    {
        if (steamRoot == null) return default;

        var path = Path.Combine(steamRoot, "config", "loginusers.vdf");
        // A missing file yields the default, with no account and no ambiguity, so the caller falls
        // through to its status logic.
        if (!File.Exists(path)) return default;

        try
        {
            return ParseMostRecentLogin(SharedFileReader.ReadAllText(path));
        }
        catch
        {
            return default;
        }
    }

    internal readonly record struct VdfLogin(uint? AccountId, bool Ambiguous);

    /// <summary>
    /// loginusers.vdf is KeyValues text: account blocks keyed by SteamID64, each of which may hold a MostRecent flag. Steam marks
    /// the most recent login with MostRecent "1"; the regex runs over the whole text because pairs can share a line with a
    /// block's braces.
    ///
    /// When blocks for different accounts carry the flag, the login is reported ambiguous rather than guessed.
    /// </summary>
    internal static VdfLogin ParseMostRecentLogin(string vdfContent)
    {
        if (string.IsNullOrEmpty(vdfContent)) return default;

        uint? found = null;

        foreach (Match m in UserBlock.Matches(vdfContent))
        {
            if (!MostRecentFlag.IsMatch(m.Groups[2].Value)) continue;
            // NumberStyles.None rejects signs and whitespace; a value above ulong's range fails to
            // parse and the block is skipped.
            if (!ulong.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var steamId64)) continue;

            // The low 32 bits of a SteamID64 are the account id; for example, 76561197960287930
            // gives 22202.
            var accountId = unchecked((uint)(steamId64 & 0xFFFFFFFFUL));
            if (accountId == 0) continue;

            // Repeated blocks for the same account are tolerated; only two different accounts
            // flagged MostRecent make it ambiguous.
            if (found is { } existing && existing != accountId)
                return new VdfLogin(null, true); // two MostRecent=1 blocks — ambiguous, not last-login-wins

            found = accountId;
        }

        return new VdfLogin(found, false);
    }

    /// <summary>
    /// The low bit becomes the Y part and the remaining bits the Z part; for example, account 22202
    /// renders as STEAM_0:0:11101.
    /// </summary>
    internal static string RenderSteamId(uint accountId) =>
        string.Create(CultureInfo.InvariantCulture, $"STEAM_0:{accountId & 1}:{accountId >> 1}");
}
