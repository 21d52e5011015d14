using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// GPU-vendor interpretation of a session's driver scan and process scan.
///
/// This is a derivation from data already collected: no new field and nothing stored.
///
/// Two independent evidence bases, never mixed:
///   - display-class DRIVERS in the session's scan (`DisplayDriverMarkers`);
///   - RUNNING PROCESSES of a known display-driver package (`VendorProcessMarkers`).
/// The result carries both, so they can be compared.
/// </summary>
public static class GpuVendorDeriver
{
    public enum Vendor
    {
        Nvidia,
        Amd,
        Intel,
    }

    /// <summary>
    /// Display-driver kernel file names per vendor. Intel kernel driver names differ by
    /// generation and revision, so several are registered.
    /// </summary>
    private static readonly Dictionary<string, Vendor> DisplayDriverMarkers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // NVIDIA (GeForce / Quadro)
            { "nvlddmkm.sys", Vendor.Nvidia },
            // AMD (Radeon): AMD-signed and legacy ATI-branded kernel drivers.
            { "amdkmdag.sys", Vendor.Amd },
            { "amdkmdap.sys", Vendor.Amd },   // older AMD kernel driver name
            { "atikmdag.sys", Vendor.Amd },   // ATI-branded
            { "atikmpag.sys", Vendor.Amd },   // ATI-branded alternate
            // Intel: iGPU/Arc kernel drivers differ by generation AND revision — never gate on
            // `igdkmd64.sys` alone.
            { "igdkmd64.sys", Vendor.Intel },
            { "igdkmd32.sys", Vendor.Intel },
            { "igdkmdn64.sys", Vendor.Intel },
            { "igdkmdnd64.sys", Vendor.Intel },
            { "igdpmd64.sys", Vendor.Intel },
        };

    /// <summary>
    /// Vendor-identifying PROCESSES — match against the process-scan entry's `Name`, with a
    /// trailing `.exe` stripped, case-insensitively.
    ///
    /// AMD: `RADEONSOFTWARE.exe` (Adrenalin UI), `cncmd.exe` (Catalyst notifier),
    /// `amdrsserv.exe` / `amdrssrcext.exe` (Radeon Settings service), `amdow.exe` (overlay).
    /// Older Catalyst components `atiesrxx.exe` / `atieclxx.exe` are kept for older driver packages.
    ///
    /// Intel: `igfxEM.exe` / `igfxEMn.exe`, `igfxext.exe`, `igfxTray.exe` / `igfxHK.exe` and the
    /// `igfxCUIService` user-mode service.
    /// </summary>
    private static readonly Dictionary<string, Vendor> VendorProcessMarkers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // NVIDIA
            { "nvcontainer", Vendor.Nvidia },
            { "nvdisplay.container", Vendor.Nvidia },
            { "nvcplui", Vendor.Nvidia },
            { "nvsphelper64", Vendor.Nvidia },
            { "nvidia overlay", Vendor.Nvidia },
            { "nvidia app", Vendor.Nvidia },
            { "nvidia share", Vendor.Nvidia },
            { "nvidia broadcast", Vendor.Nvidia },
            { "nvidia web helper", Vendor.Nvidia },
            // AMD — Adrenalin-era (current packages)
            { "radeonsoftware", Vendor.Amd },
            { "amdrsserv", Vendor.Amd },       // AMD Radeon Settings Service
            { "amdrssrcext", Vendor.Amd },     // AMD Radeon Settings host
            { "amdow", Vendor.Amd },           // AMD overlay
            { "cncmd", Vendor.Amd },           // Catalyst notifier
            // AMD — legacy Catalyst-era
            { "atieclxx", Vendor.Amd },
            { "atiesrxx", Vendor.Amd },
            // Intel
            { "igfxem", Vendor.Intel },        // Intel Graphics Command Center user-mode
            { "igfxemn", Vendor.Intel },       // newer-gen user-mode variant
            { "igfxext", Vendor.Intel },       // extension host
            { "igfxtray", Vendor.Intel },      // system-tray indicator
            { "igfxhk", Vendor.Intel },        // hotkey listener
            { "igfxcuiservice", Vendor.Intel }, // user-mode service
        };

    public enum EvidenceBasis
    {
        /// <summary>No recognised display driver and no recognised vendor process.</summary>
        None,
        /// <summary>One or more resident display-class drivers matched the marker table.</summary>
        DisplayDriver,
        /// <summary>One or more running-process names matched the vendor-process table.</summary>
        VendorProcess,
    }

    public enum UnknownReason
    {
        /// <summary>A vendor was derived.</summary>
        NotUnknown,
        /// <summary>No driver scan was attached at all.</summary>
        NoDriverScan,
        /// <summary>A scan is present but its loaded-driver list is empty.</summary>
        DriverScanEmpty,
        /// <summary>The scan has drivers, but none of them matched a known display vendor.</summary>
        NoVendorEvidence,
    }

    public readonly record struct Result(
        IReadOnlyList<Vendor> Vendors,
        IReadOnlyList<Vendor> DisplayDriverVendors,
        IReadOnlyList<Vendor> ProcessVendors,
        EvidenceBasis Basis,
        UnknownReason Unknown,
        bool? NvidiaPresent,
        IReadOnlyList<string> MatchedMarkers,
        IReadOnlyList<string> UnmatchedDisplayCandidates,
        string DriverScanStatus,
        int LoadedDriverCount)
    {
        /// <summary>True when no vendor evidence was found — see <see cref="Unknown"/> for why.</summary>
        public bool IsUnknown => Basis == EvidenceBasis.None;
    }

    /// <summary>
    /// Derive display-driver vendor(s) from the session's driver + process scans.
    /// A session with no driver scan, an empty loaded list, or no matching evidence yields Unknown.
    /// </summary>
    public static Result Derive(SessionData session)
    {
        // A null session is reported as NoDriverScan with status "no_session" and a zero count, so
        // callers see one Unknown shape instead of an exception.
        if (session == null)
            return Unknown(UnknownReason.NoDriverScan, "no_session", 0);

        var driverScan = session.DriverScan;
        // A missing scan is treated as an empty driver list, so the loop below runs zero times and
        // the missing-scan case is told apart later by testing driverScan itself.
        var loaded = driverScan?.LoadedDrivers ?? new List<DriverInfo>();
        var status = driverScan?.ScanStatus ?? "absent";

        var displayVendors = new SortedSet<Vendor>();
        var matchedMarkers = new List<string>();
        foreach (var d in loaded)
        {
            var fileName = FileNameOf(d);
            if (fileName.Length == 0)
                continue;
            // Add returns false for a vendor already seen, so only the first marker per vendor is
            // recorded; a second Intel driver file adds no second "driver:" entry.
            if (DisplayDriverMarkers.TryGetValue(fileName, out var hit) && displayVendors.Add(hit))
                matchedMarkers.Add("driver:" + fileName.ToLowerInvariant());
        }

        var processVendors = new SortedSet<Vendor>();
        // Processes are scanned even when the driver scan is absent, so a vendor can still be
        // derived from processes alone.
        foreach (var p in session.ProcessScans)
        {
            // A null name becomes empty, and a bare ".exe" strips to empty and is skipped by the
            // length check.
            var raw = (p.Name ?? "").Trim();
            // Normalize the wire name to a bare file name without a trailing `.exe`.
            if (raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                raw = raw[..^4];
            if (raw.Length == 0)
                continue;
            // As with drivers, only the first matching process per vendor is kept in
            // MatchedMarkers.
            if (VendorProcessMarkers.TryGetValue(raw, out var hit) && processVendors.Add(hit))
                matchedMarkers.Add("process:" + raw.ToLowerInvariant());
        }

        // SortedSet orders vendors by enum value (Nvidia, Amd, Intel), so the output arrays are
        // stable whatever order the scans list them in.
        var union = new SortedSet<Vendor>(displayVendors);
        union.UnionWith(processVendors);

        if (union.Count == 0)
        {
            // Order matters: a missing scan is checked before an empty list, because loaded is
            // also empty when the scan is missing.
            UnknownReason reason = driverScan == null
                ? UnknownReason.NoDriverScan
                : loaded.Count == 0 ? UnknownReason.DriverScanEmpty : UnknownReason.NoVendorEvidence;
            return Unknown(reason, status, loaded.Count, CandidatesFrom(loaded));
        }

        // Driver evidence outranks process evidence for Basis even when both matched;
        // VendorProcess means drivers matched nothing.
        var basis = displayVendors.Count > 0 ? EvidenceBasis.DisplayDriver : EvidenceBasis.VendorProcess;

        // Three-way NVIDIA determination:
        //   - Nvidia in union                                   -> true
        //   - otherwise, display-driver basis with drivers loaded -> false
        //   - otherwise                                         -> null ("don't know")
        bool? nvidiaPresent = union.Contains(Vendor.Nvidia)
            ? true
            : (basis == EvidenceBasis.DisplayDriver && loaded.Count > 0 ? (bool?)false : null);

        return new Result(
            Vendors: union.ToArray(),
            DisplayDriverVendors: displayVendors.ToArray(),
            ProcessVendors: processVendors.ToArray(),
            Basis: basis,
            Unknown: UnknownReason.NotUnknown,
            NvidiaPresent: nvidiaPresent,
            MatchedMarkers: matchedMarkers,
            UnmatchedDisplayCandidates: displayVendors.Count > 0 ? Array.Empty<string>() : CandidatesFrom(loaded),
            DriverScanStatus: status,
            LoadedDriverCount: loaded.Count);
    }

    /// <summary>
    /// Every vendor list and the marker list are empty here, and NvidiaPresent is always null, so
    /// IsUnknown agrees with Basis None.
    /// </summary>
    private static Result Unknown(UnknownReason reason, string status, int count,
        IReadOnlyList<string>? candidates = null) =>
        new(
            Vendors: Array.Empty<Vendor>(),
            DisplayDriverVendors: Array.Empty<Vendor>(),
            ProcessVendors: Array.Empty<Vendor>(),
            Basis: EvidenceBasis.None,
            Unknown: reason,
            NvidiaPresent: null,
            MatchedMarkers: Array.Empty<string>(),
            UnmatchedDisplayCandidates: candidates ?? Array.Empty<string>(),
            DriverScanStatus: status,
            LoadedDriverCount: count);

    /// <summary>Last path segment of a driver entry, lowercased by the caller's marker lookup.</summary>
    private static string FileNameOf(DriverInfo d)
    {
        // Name is preferred; Path is the fallback only when Name is null or whitespace.
        var p = d.Name;
        if (string.IsNullOrWhiteSpace(p))
            p = d.Path;
        if (string.IsNullOrWhiteSpace(p))
            return "";
        p = p.Trim();
        // Both separators are accepted, so "C:\\Windows\\System32\\drivers\\nvlddmkm.sys" and a
        // forward-slash path both give "nvlddmkm.sys".
        var sep = p.LastIndexOfAny(new[] { '\\', '/' });
        return sep >= 0 ? p[(sep + 1)..] : p;
    }

    private static readonly string[] DisplayShapedHints =
        { "kmd", "disp", "gpu", "vga", "igd", "video", "dxg" };

    /// <summary>
    /// Resident drivers whose file name looks display-shaped but is in no known table — logged
    /// for review so they can be added to the driver markers.
    /// </summary>
    private static IReadOnlyList<string> CandidatesFrom(IReadOnlyList<DriverInfo> loaded)
    {
        var found = new List<string>();
        foreach (var d in loaded)
        {
            var fileName = FileNameOf(d).ToLowerInvariant();
            // The name is lowercased before the lookup, so the ordinal substring tests below match
            // hints regardless of original case.
            if (fileName.Length == 0 || DisplayDriverMarkers.ContainsKey(fileName))
                continue;
            foreach (var h in DisplayShapedHints)
            {
                if (fileName.Contains(h, StringComparison.Ordinal))
                {
                    // Break after the first matching hint so a name like "igdgpu.sys" is listed
                    // once, not once per hint.
                    found.Add(fileName);
                    break;
                }
            }
        }
        return found;
    }
}
