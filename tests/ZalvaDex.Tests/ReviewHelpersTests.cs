using System.IO.Compression;
using Microsoft.Data.Sqlite;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using static ZalvaDex.Core.Services.GpuVendorDeriver;
using static ZalvaDex.Core.Services.MeasuredChecks;

namespace ZalvaDex.Tests;

public class ReviewHelpersTests
{
    /// <summary>
    /// Builds a verdict whose flag weights come from the same lookup the product uses.
    /// </summary>
    private static VerdictSummary Verdict(params string[] codes) =>
        new() { Flags = codes.Select(c => new VerdictFlag { Code = c, Weight = VerdictFlag.WeightFor(c) }).ToList() };

    [Fact]
    public void ServerHydration_AttachesATimelineOnce_AndOnlyOneWithSwitchesCountsAsRecomputed()
    {
        var session = new SessionData();
        Assert.False(ServerHydration.ApplyWeaponTimeline(session, null));
        var empty = new WeaponTimeline();
        // An empty timeline is attached but returns false: with no switches it does not count as
        // recomputed.
        Assert.False(ServerHydration.ApplyWeaponTimeline(session, empty));
        Assert.Same(empty, session.Weapons);

        var first = new WeaponTimeline { Switches = { new WeaponSwitchEvent { WeaponId = 12 } } };
        Assert.True(ServerHydration.ApplyWeaponTimeline(session, first));
        // Once a timeline with switches is attached, a later one is refused and the first stays in
        // place.
        Assert.False(ServerHydration.ApplyWeaponTimeline(session, new WeaponTimeline { Switches = { new WeaponSwitchEvent { WeaponId = 7 } } }));
        Assert.Same(first, session.Weapons);
    }

    [Fact]
    public void MeasuredChecks_FamilyCodesAndSpanningScopeMarkOnlyTheirFamilies()
    {
        // Two spanning codes and a finding together leave five families unmeasured.
        var rows = Evaluate(Verdict("driver_scan_empty", "session_evidence_absent", "cheat_process"));
        Assert.Equal(new[] { "Kernel drivers", "Keyboard input", "Opposing-key / SOCD", "Mouse aim / recoil", "Screen capture" },
            rows.Where(r => r.State == CheckState.NotMeasured).Select(r => r.Family));
        var pinned = rows.Single(r => r.Family == "Mouse aim / recoil");
        Assert.False(pinned.Counted);
        // The recoil family is pinned to its inert code and sits outside the counted total.
        Assert.Equal(new[] { RecoilDetectorInert }, pinned.Codes);
        // 13 counted families: 9 ran and 4 did not. The pinned family is reported apart from them.
        Assert.Equal("9 of 13 checks ran on this session; 4 could not. 1 further family is not attempted by this build at all, and stays unknown.",
            Headline(rows));
    }

    [Theory]
    [InlineData(null, 0)]                                        // no verdict at all
    [InlineData("session_evidence_absent", 0)]                   // nothing but a spanning code says nothing per family
    [InlineData("cheat_process", 13)]                            // a finding names no family as unmeasured
    [InlineData("fast_counterstrafe", 13)]                       // so does a keyboard one
    [InlineData("driver_scan_empty,driver_scan_incomplete", 12)] // two codes of one family miss it once
    public void MeasuredChecks_CountsOnlyFamiliesNoCodeDefeated(string? codes, int measured)
    {
        // A null verdict is distinct from a verdict with no flags.
        var rows = Evaluate(codes is null ? null : Verdict(codes.Split(',')));
        Assert.Equal((measured, 13), (MeasuredCount(rows), CountedTotal(rows)));
        if (measured == 0)
            Assert.All(rows, r => Assert.Contains(codes ?? VerdictAbsent, r.Codes));
    }

    [Fact]
    public void ProfileExtractor_ResolvesCvarsInExecOrder_AndTrustsVendorDpiOnlyWithItsMouse()
    {
        var session = new SessionData { MouseConfig = new MouseConfig { Vendor = "Logitech G HUB", Model = "G Pro", Cpi = 800 } };
        // Files are resolved in exec order: config, userconfig, autoexec, then my.cfg, run from
        // autoexec. The last sensitivity, "2", wins.
        session.GameConfigContents["config.cfg"] = "sensitivity 1\nname \"x\"";
        session.GameConfigContents["userconfig.cfg"] = "sensitivity 3";
        session.GameConfigContents["autoexec.cfg"] = "exec my; m_yaw 0.044";
        session.GameConfigContents["cfg/my.cfg"] = "sensitivity \"2\" // exec'd from autoexec, after userconfig";

        var p = ProfileExtractor.Extract(session);
        Assert.Equal(new Dictionary<string, string> { ["m_yaw"] = "0.044", ["sensitivity"] = "2" }, p.EffectiveCvars);
        // One per-file entry for each of the four config files.
        Assert.Equal(4, p.PerFileCvars.Count);
        // 800 DPI × 2 = 1600 eDPI; 360 / (0.044 × 2) / 800 × 2.54 = 12.99 cm.
        Assert.Equal(((int?)800, "G Pro", (double?)1600.0, (double?)13.0), (p.MouseDpi, p.MouseModel, p.Edpi, p.Cm360));

        // The USB scan shows only another vendor's mouse: the G HUB values are not this desk's.
        session.UsbDeviceScan = new UsbDeviceScanResult { MouseVidPids = ["1532:00C1"] };
        p = ProfileExtractor.Extract(session);
        Assert.Equal(((int?)null, (double?)null, (double?)null), (p.MouseDpi, p.Edpi, p.Cm360));
    }

    [Fact]
    public void MissingFileClassifier_DeadEntriesWinOverStock_AndStockMissesKeepTheirFiles()
    {
        // The override is static, so finally restores it for other tests. Lookups ignore case, and
        // backslashes match forward slashes.
        MissingFileClassifier.StockPathsOverride = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "models/p_bar.mdl", "sound/a.wav" };
        try
        {
            var files = new[] { "Models\\P_BAR.mdl", "sound\\a.wav", "maps/custom.bsp" }.Select(p => new MissingFile { RelativePath = p, Category = "sound" }).ToList();
            Assert.Equal(new[] { MissingFileClassifier.DeadManifestEntry, MissingFileClassifier.MissingStockFile, MissingFileClassifier.ExpectedAbsent },
                files.Select(f => MissingFileClassifier.Classify(f)));
            // A null entry is counted in Total as expected-absent, so 2 + 1 + 1 = 4.
            var b = MissingFileClassifier.Summarize(files.Append(null!));
            Assert.Equal((2, 1, 1, 4), (b.ExpectedAbsentCount, b.MissingStockCount, b.DeadEntryCount, b.Total));
            Assert.Equal("sound (1): sound\\a.wav", MissingFileClassifier.DescribeMissingStock(b.MissingStock));
        }
        finally { MissingFileClassifier.StockPathsOverride = null; }
    }

    [Fact]
    public void AimGeometry_ReportsOnlyWindowsOfAtLeast400Ms_AndAnUnreadableSessionOnlyAsSuch()
    {
        var session = new SessionData();
        // The 399 ms window is retained but not reportable, so its 9000 slope does not set the
        // steepest pull.
        session.AimGeometry.AddRange([
            new() { DurMs = 399, RmsMicroDeg = 100, WindowsScored = 7, SlopeMilliDegPerSec = 9000 },
            new() { DurMs = 400, RmsMicroDeg = 2500, WindowsScored = 7, SlopeMilliDegPerSec = -3000 },
            new() { DurMs = 1250, RmsMicroDeg = 5000, WindowsScored = 5, SlopeMilliDegPerSec = 1000 },
        ]);
        var flags = new List<VerdictFlag> { new() { Code = "other" } };
        AimGeometryAnalyzer.Compute(session, flags);
        // The new flag is appended after the existing "other" flag. Count is every retained
        // window, 3.
        var f = flags[1];
        Assert.Equal(("aim_geometry_observed", 3, VerdictSeverity.Clean), (f.Code, f.Count, f.Severity));
        // 2500 µ° is 0.0025°, 1250 ms is 1.25 s, and −3000 m°/s is 3.0°/s by magnitude.
        Assert.Equal("2 of 3 retained window(s) reportable, 7 scored this session; tightest residual 0.0025°, longest burst 1.25 s, steepest pull 3.0°/s", f.Detail);

        // An unreadable session replaces the observed flag with the unmeasurable flag and does not
        // add to it.
        session.AimGeometryUnavailable = true;
        flags.Clear();
        AimGeometryAnalyzer.Compute(session, flags);
        Assert.Equal(new[] { "aim_geometry_unmeasurable" }, flags.Select(x => x.Code));
    }

    [Fact]
    public void SocdCoverage_CountsMovementByTheConfigsBinds_SkippingRepeats()
    {
        var session = new SessionData();
        session.GameConfigContents["config.cfg"] = "bind uparrow \"+forward\"\nbind mouse4 \"+back\"";
        InputEvent Key(int vk, bool repeat = false) => new() { VirtualKey = vk, IsKeyDown = true, IsRepeat = repeat };
        // W is no longer a movement key once the forward axis is bound to the up arrow.
        var r = SocdCoverageReporter.Build(session, [Key('W'), Key(38), Key(38, repeat: true), Key('A')]);
        Assert.Equal((3, 2, false), (r.InputEventsExamined, r.MovementEventsExamined, r.CoalescenceMeasurable));
        // mouse4 is not on the keyboard stream, so its movement bind cannot be observed.
        Assert.Equal(new[] { "mouse4 -> +back" }, r.UnobservableMovementBinds);

        // A null stream is reported as its own reason, not as zero reversals.
        var none = SocdCoverageReporter.Build(session, null);
        Assert.Equal((0, 0, "no input stream"), (none.InputEventsExamined, none.OpposingReversalsExamined, none.CoalescenceReason));
    }

    [Theory]
    [InlineData(5, 0, 150, true, true)]
    [InlineData(4, 0, 150, false, false)] // under five qualifying runs the statistic is inert
    [InlineData(3, 3, 150, true, false)]  // exactly half metronomic does not fire
    [InlineData(4, 2, 150, true, true)]
    [InlineData(5, 0, 200, true, true)]   // the band's ceiling is inside it
    [InlineData(5, 0, 201, false, false)] // a slower metronome is not this finding
    public void ClickCadence_FiresOnMostRunsMetronomicInsideTheBand(int metronomic, int jittery, double gapMs, bool measurable, bool fires)
    {
        var clicks = new List<MouseEvent>();
        double t = 0;
        // Each run is 10 clicks, and runs are spaced by an extra 1000 ms. Jittery runs alternate
        // gap−30 and gap+30 ms.
        for (int run = 0; run < metronomic + jittery; run++, t += 1000)
            for (int i = 0; i < 10; i++, t += run < metronomic ? gapMs : gapMs + (i % 2 == 0 ? -30 : 30))
                clicks.Add(new MouseEvent { Type = MouseEventType.LeftButtonDown, TimestampMs = t });
        clicks.Reverse(); // order of arrival does not matter

        var r = ClickCadenceAnalyzer.Compute(clicks);
        Assert.Equal((measurable, fires), (r.Measurable, r.Fires));
    }

    [Fact]
    public void MouseAnomalyEpisodes_MergePerTypeWithin750Ms_AndLongOrDenseEpisodesAreSustained()
    {
        var a = new List<MouseAnomaly>();
        // 0, 700 and 1450 are each within 750 ms of the one before. 2201 is 751 ms after 1450, so
        // it starts a new episode.
        foreach (var ms in new[] { 0d, 700, 1450, 2201 })
            a.Add(new MouseAnomaly { Type = MouseAnomalyType.InjectedInput, TimestampMs = ms });
        // Nine reports over 5.6 s form one episode, marked sustained.
        for (double ms = 10_000; ms <= 15_600; ms += 700)
            a.Add(new MouseAnomaly { Type = MouseAnomalyType.MacroClickTiming, TimestampMs = ms });
        // Episodes of different types are kept apart and ordered by start. This one falls between
        // the two InjectedInput episodes.
        a.Add(new MouseAnomaly { Type = MouseAnomalyType.MacroClickTiming, TimestampMs = 100 });

        Assert.Equal(new[] {
                (MouseAnomalyType.InjectedInput, 0d, 1450d, 3, false), (MouseAnomalyType.MacroClickTiming, 100d, 100d, 1, false),
                (MouseAnomalyType.InjectedInput, 2201d, 2201d, 1, false), (MouseAnomalyType.MacroClickTiming, 10_000d, 15_600d, 9, true) },
            MouseAnomalyEpisodes.Episodes(a).Select(e => (e.Type, e.StartMs, e.EndMs, e.Reports, e.IsSustained)));
    }

    [Fact]
    public void GpuVendor_DriversOutrankProcesses_AndEachBasisKeepsItsOwnVendors()
    {
        // The driver is matched by the file name in its Path. ntfs.sys matches no vendor.
        var session = new SessionData { DriverScan = new DriverScanResult { LoadedDrivers = { new() { Path = @"C:\Windows\System32\drivers\amdkmdag.sys" }, new() { Name = "ntfs.sys" } } } };
        session.ProcessScans.AddRange([new ProcessInfo { Name = "NVIDIA Overlay.exe" }, new ProcessInfo { Name = "igfxEM.exe" }]);

        var r = Derive(session);
        Assert.Equal(new[] { Vendor.Nvidia, Vendor.Amd, Vendor.Intel }, r.Vendors);
        Assert.Equal(new[] { Vendor.Amd }, r.DisplayDriverVendors);
        // The basis comes from the display driver, yet NVIDIA is present on the strength of its
        // process.
        Assert.Equal((EvidenceBasis.DisplayDriver, (bool?)true), (r.Basis, r.NvidiaPresent));
        // Markers are lower-cased, and process names lose ".exe".
        Assert.Equal(new[] { "driver:amdkmdag.sys", "process:nvidia overlay", "process:igfxem" }, r.MatchedMarkers);
    }

    [Theory]
    [InlineData(null, null, UnknownReason.NoDriverScan, null)]
    [InlineData("", null, UnknownReason.DriverScanEmpty, null)]
    [InlineData("ntfs.sys,mydisp.sys", null, UnknownReason.NoVendorEvidence, null)]
    [InlineData("atikmdag.sys", null, UnknownReason.NotUnknown, false)] // only an AMD display driver: no NVIDIA
    [InlineData(null, "amdow.exe", UnknownReason.NotUnknown, null)]     // a process alone cannot rule NVIDIA out
    [InlineData("ntfs.sys", "amdow", UnknownReason.NotUnknown, null)]
    public void GpuVendor_SaysNoNvidiaOnlyOnDisplayDriverEvidence(string? drivers, string? process, UnknownReason unknown, bool? nvidia)
    {
        var session = new SessionData();
        if (drivers is not null)
            session.DriverScan = new DriverScanResult { LoadedDrivers = drivers.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => new DriverInfo { Name = n }).ToList() };
        if (process is not null)
            session.ProcessScans.Add(new ProcessInfo { Name = process });

        var r = Derive(session);
        Assert.Equal((unknown, nvidia, unknown != UnknownReason.NotUnknown), (r.Unknown, r.NvidiaPresent, r.IsUnknown));
        if (unknown == UnknownReason.NoVendorEvidence)
            Assert.Equal(new[] { "mydisp.sys" }, r.UnmatchedDisplayCandidates);
    }

    [Fact]
    public void HeAttribution_NoUsableScanReadsAsUnknown_AndOnlyCorroboratedStatesDownweight()
    {
        // Both scans failed, so attribution is unknown and cannot be used to downweight.
        var session = new SessionData { UsbDeviceScan = new() { ScanStatus = "exception" }, PeripheralScan = new() { ScanStatus = "exception" } };
        var unknown = SummaryGenerator.ClassifyHeAttribution(session, null);
        Assert.StartsWith("HE/RT attribution UNKNOWN", unknown.DescribeForReview());
        Assert.EndsWith("; the vendor-config leg could not run, so its silence is not evidence", unknown.DescribeForReview());
        Assert.Throws<InvalidOperationException>(unknown.DescribeDownweight);

        // A keyboard ID alone is not corroboration. The peripheral scan must also succeed and
        // report rapid trigger.
        session.UsbDeviceScan = new UsbDeviceScanResult { KeyboardVidPids = ["31E3:1402"] };
        Assert.Throws<InvalidOperationException>(SummaryGenerator.ClassifyHeAttribution(session, null).DescribeDownweight);
        session.PeripheralScan = new PeripheralScanResult { ScanStatus = "success", RapidTriggerKeyboardDetected = true };
        Assert.Contains("UNATTESTED", SummaryGenerator.ClassifyHeAttribution(session, null).DescribeDownweight());
    }

    [Theory]
    [InlineData(WheelDuckObservability.Measured, 3, true, false, "used")]
    [InlineData(WheelDuckObservability.Measured, 0, false, true, "bound-never-used")]
    [InlineData(WheelDuckObservability.NoWheelStream, 0, false, false, "unknown-no-wheel-stream")]
    [InlineData(WheelDuckObservability.DirectionUnrecorded, 0, false, false, "unknown-direction-unrecorded")]
    [InlineData(WheelDuckObservability.NotBound, 0, false, false, "not-bound")]
    public void WheelDuckUsage_UnknownUsageIsNeverReadAsUnused(WheelDuckObservability state, int actuations, bool used, bool unused, string label)
    {
        var u = default(WheelDuckUsage) with { State = state, Actuations = actuations };
        Assert.Equal((used, unused, label), (u.Used, u.MeasuredUnused, u.Label));
    }

    [Fact]
    public void BundleReader_ParsesTheGhubMacroStore_AndLeavesRecoilUncalibrated()
    {
        var dir = Directory.CreateTempSubdirectory("zdx-ghub-").FullName;
        try
        {
            var db = Path.Combine(dir, "settings.db");
            // Pooling=False releases the file when the connection closes. It can then be zipped
            // and the directory deleted.
            using (var c = new SqliteConnection($"Data Source={db};Pooling=False"))
            {
                c.Open();
                var cmd = c.CreateCommand();
                cmd.CommandText = "CREATE TABLE data (file BLOB); INSERT INTO data VALUES ($json)";
                // Zero-length delays are left out of MinDelayMs, so 10 is the smallest delay.
                cmd.Parameters.AddWithValue("$json", """
                    {"cards":{"cards":[
                      {"attribute":"BUNNY_HOPPING","bunnyHopping":{"enabled":true,"timeout":25}},
                      {"id":"m1","name":"spray","macro":{"type":"SEQUENCE","sequence":{"useRepeatActions":true,"pressSequence":{"components":[
                        {"mouse":{"button":{"hidUsage":"1"}}},{"delay":{"durationMs":0}},{"delay":{"durationMs":10}}]}}}},
                      {"id":"m2","readOnly":true,"macro":{"type":"SEQUENCE"}}]},
                     "assignments":[{"cardId":"m1"}]}
                    """u8.ToArray());
                cmd.ExecuteNonQuery();
            }
            var zipPath = Path.Combine(dir, "bundle.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(db, GhubMacroStoreParser.BundleEntryPath);

            var read = SessionBundleReader.ReadFromZip(zipPath)!;
            var store = read.VendorMacroStore!;
            Assert.Equal(((string?)null, 3, true, (int?)25), (store.ParseError, store.TotalCards, store.BunnyHopAssistEnabled, store.BunnyHopTimeoutMs));
            var m = Assert.Single(store.Sequences);
            Assert.Equal(("spray", true, true, 3, (int?)10, "1"), (m.Name, m.Assigned, m.RepeatWhileHeld, m.ComponentCount, m.MinDelayMs, Assert.Single(m.MouseButtons)));
            Assert.Equal(RecoilAssessmentState.NotCalibrated, read.RecoilAssessment!.State);
            Assert.Equal("SqliteException", GhubMacroStoreParser.Parse("not a database"u8.ToArray()).ParseError);

            // A store entry over the 64 MiB entry cap is an unparsed store; the rest of the bundle is read.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                zip.GetEntry(GhubMacroStoreParser.BundleEntryPath)!.Delete();
                using (var w = new StreamWriter(zip.CreateEntry("mouse_bursts.json").Open())) w.Write("[{}]");
                // One byte over the 64 MiB cap is enough to trip it.
                using (var s = zip.CreateEntry(GhubMacroStoreParser.BundleEntryPath).Open()) s.Write(new byte[64 * 1024 * 1024 + 1]);
            }
            read = SessionBundleReader.ReadFromZip(zipPath)!;
            // The oversized store fails alone, and mouse_bursts.json is still read.
            Assert.Equal(("InvalidDataException", 1), (read.VendorMacroStore!.ParseError, read.MouseBursts.Count));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void SecretRedactor_RedactsAnUnclosedQuotedPassword_ToTheEndOfItsLine() =>
        Assert.Equal("rcon_password \"[REDACTED]\"\nstatus", SecretRedactor.Redact("rcon_password \"hunter2\nstatus"));

    [Theory]
    [InlineData(MouseMotionStatus.Ok, 800, 0.9, RecoilAssessmentState.Track, "")]
    [InlineData(MouseMotionStatus.Ok, 1600, 0.9, RecoilAssessmentState.Clean, "")] // 200 excess at twice the reference CPI is 100
    [InlineData(MouseMotionStatus.Ok, 800, 0.8, RecoilAssessmentState.Clean, "")]  // directionality at its limit stays clean
    [InlineData(MouseMotionStatus.Ok, null, 0.9, RecoilAssessmentState.Unmeasurable, "cpi_unknown")]
    [InlineData(MouseMotionStatus.Memberless, 800, 0.9, RecoilAssessmentState.Unmeasurable, "stream_memberless")]
    public void RecoilSeparation_NeedsBothLegs_AtTheReferenceCpi(MouseMotionStatus status, int? cpi, double directionality, RecoilAssessmentState state, string reason)
    {
        var r = RecoilControlSeparator.Assess(
            new MouseMotionContext { Status = status, Cpi = cpi, MedianBucketSpanMs = 20, FireWindowCount = 5, HeldBuckets = 20, HeldDyPerSecond = 300, FreeDyPerSecond = 100, HeldDirectionality = directionality },
            new RecoilCalibration { ReferenceCpi = 800, UsesMagnitudeLeg = true, MaxCleanHeldMinusFreePerSecond = 150, MaxCleanHeldDirectionality = 0.8, MinFireWindows = 3, MinHeldBuckets = 10 });
        Assert.Equal((state, reason), (r.State, r.Reason));
    }
}
