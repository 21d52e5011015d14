using ZalvaDex.Core.Models;
using Microsoft.Win32;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Reads the hl.exe video configuration Half-Life keeps in the per-user registry.
/// </summary>
/// <remarks>
/// Observational only: nothing here corrects or writes back these values.
/// </remarks>
public static class GameVideoSettingsScanner
{
    private const string KeyPath = @"Software\Valve\Half-Life\Settings";

    /// <summary>
    /// Returns null only off Windows, which has no such key at all (distinct from a Windows machine
    /// where the key is simply absent, which still produces a record).
    /// </summary>
    public static GameVideoSettings? Scan()
    {
        // Off Windows there is no record at all, unlike a missing key, which still yields one with
        // ScanStatus "key_missing".
        if (!OperatingSystem.IsWindows())
            return null;

        var result = new GameVideoSettings
        {
            ScanTime = DateTime.UtcNow,
            Source = $@"HKCU\{KeyPath}",
        };

        try
        {
            // OpenSubKey opens read-only and returns null rather than throwing when the key does
            // not exist.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key is null)
            {
                result.ScanStatus = "key_missing";
                return result;
            }

            result.Width = ReadInt(key, "DisplayWidth");
            result.Height = ReadInt(key, "DisplayHeight");
            result.Bpp = ReadInt(key, "DisplayBPP");

            // Windowed stays null when the value is missing, so "unknown" is kept apart from
            // "windowed = false".
            var windowedFlag = ReadInt(key, "ScreenWindowed");
            if (windowedFlag is not null)
                result.Windowed = windowedFlag.Value != 0;

            // A non-string EngineDLL value leaves Renderer null instead of failing the scan.
            result.Renderer = key.GetValue("EngineDLL") as string;
            return result;
        }
        catch (Exception ex)
        {
            // Never throw into the observation pipeline; surface it in the record instead.
            result.ScanStatus = "error";
            result.ScanError = $"{ex.GetType().Name}: {ex.Message}";
            return result;
        }
    }

    private static int? ReadInt(RegistryKey key, string name)
    {
        var raw = key.GetValue(name);
        if (raw is null)
            return null;

        // REG_DWORD surfaces as int; anything else is parsed from its text form.
        if (raw is int i)
            return i;

        // Text that does not parse as an int is reported as null, the same as a missing value.
        return int.TryParse(raw.ToString(), out var parsed) ? parsed : null;
    }
}
