using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Tests;

/// <summary>
/// Each test builds a session, runs the verdict and checks flag codes, weights, severity and label.
/// </summary>
public class SummaryGeneratorTests
{
    /// <summary>A session whose every check ran and found nothing.</summary>
    private static SessionData Clean()
    {
        // Every field here is one the clean test depends on; leaving one unset raises its coverage
        // code and the session is no longer flag-free.
        var s = new SessionData
        {
            InputCoverageRecorded = true,
            GameFileIntegrity = new GameFileIntegrityResult(),
            FinalGameFileIntegrity = new GameFileIntegrityResult(),
            DriverScan = new DriverScanResult { LoadedDrivers = { new DriverInfo { Name = "ntfs.sys" } } },
        };
        s.GameConfigs.Add(new GameConfigEntry { Filename = "config.cfg" });
        s.Screenshots.Add(new ScreenshotMetadata());
        return s;
    }

    /// <summary>
    /// ToDictionary throws on a repeated code, so a verdict carrying one code twice fails any test
    /// that reads weights through this.
    /// </summary>
    private static Dictionary<string, int> Weights(VerdictSummary v) => v.Flags.ToDictionary(f => f.Code, f => f.Weight);

    /// <summary>
    /// One 120-delta message per notch; each gap is added to the previous timestamp, so Wheel(1000,
    /// 10, 10) stamps 1000, 1010 and 1020.
    /// </summary>
    private static List<MouseEvent> Wheel(double startMs, params double[] gaps)
    {
        var events = new List<MouseEvent> { new() { Type = MouseEventType.Wheel, WheelDelta = 120, TimestampMs = startMs } };
        foreach (var g in gaps)
            events.Add(new() { Type = MouseEventType.Wheel, WheelDelta = 120, TimestampMs = events[^1].TimestampMs + g });
        return events;
    }

    [Fact]
    public void CleanSession_IsClean_AndBareSession_IsCoverageOnlyWarn()
    {
        var clean = SummaryGenerator.GenerateStructuredVerdict(Clean());
        Assert.Empty(clean.Flags);
        Assert.Equal(VerdictSeverity.Clean, clean.Severity);
        Assert.Equal("CLEAN", clean.OverallLabel);

        // Nothing scanned and nothing recorded: every flag is a coverage code, so the label says so
        // and the total stays under the flag threshold.
        var bare = new SessionData
        {
            GameFileIntegrity = new GameFileIntegrityResult { ScanStatus = "install_not_found", RejectedManifestPaths = 2, InstallCandidates = { "a", "b" } },
            DriverScan = new DriverScanResult { ScanStatus = "enum_empty" },
        };
        // A movement bind sits in the contents while GameConfigs stays empty, which is expected to
        // raise game_configs_unscanned and movement_bind_unobservable together.
        bare.GameConfigContents["config.cfg"] = "bind mouse4 \"+forward\"";
        var v = SummaryGenerator.GenerateStructuredVerdict(bare);
        Assert.Equal(new HashSet<string>
        {
            "game_files_unscanned", "manifest_paths_rejected", "game_install_ambiguous", "driver_scan_empty",
            "game_configs_unscanned", "movement_bind_unobservable", "input_coverage_missing", "session_evidence_absent",
        }, v.Flags.Select(f => f.Code).ToHashSet());
        Assert.All(v.Flags, f => Assert.True(VerdictFlag.IsCoverageCode(f.Code)));
        Assert.Equal(VerdictSeverity.Warn, v.Severity);
        Assert.StartsWith("WARN (coverage only — nothing found, checks incomplete) weight 8", v.OverallLabel);
    }

    [Fact]
    public void Findings_GetTheirCatalogueWeights_AndTheSocdFamilyCountsOnce()
    {
        var s = Clean();
        s.SnapTapViolations.Add(new SOCDViolation { GapMicroseconds = 300, Source = SocdSource.NullCancel });
        s.InputAnomalies.Add(new InputAnomaly { Type = AnomalyType.InhumanReaction, ReactionMs = 3 });
        s.KnownCheatProcesses.Add("aimbot.exe");
        s.ConfigBindFindings.Add(new ConfigBindFinding { File = "autoexec.cfg", WheelKey = "MWHEELDOWN", BannedAction = "+duck" });
        s.WheelTurboBursts.Add(new WheelTurboBurst { Tier = "A", InjectedCount = 8 });
        s.GameFileIntegrity!.UnexpectedDlls.AddRange(new[] { "OpenGL32.dll", "foo.asi" });
        // The same path hashes differently at the start and end scans, which is what raises
        // mid_session_file_change.
        s.GameFileIntegrity.Violations.Add(new IntegrityViolation { RelativePath = "models/player.mdl", ActualHash = "aa" });
        s.FinalGameFileIntegrity!.Violations.Add(new IntegrityViolation { RelativePath = "models/player.mdl", ActualHash = "bb" });

        var v = SummaryGenerator.GenerateStructuredVerdict(s);

        Assert.Equal(new Dictionary<string, int>
        {
            ["socd_hold"] = 1, ["input_anomaly_sub5ms"] = 4, ["cheat_process"] = 4, ["wheel_bind_review"] = 1,
            ["wheel_turbo_review"] = 4, ["proxy_dll_review"] = 4, ["unexpected_dlls"] = 1,
            ["modified_game_files"] = 4, ["mid_session_file_change"] = 4,
        }, Weights(v));
        // 4+1+4+4+1+4+4 outside the family, plus the family's strongest (4) instead of 1+4.
        Assert.Equal(26, v.Weight);
        Assert.Equal(VerdictSeverity.Flagged, v.Severity);
        Assert.Equal("FLAGGED weight 26 (0 high, 9 other)", v.OverallLabel);
        // No single flag is above Warn; the Flagged severity comes only from the summed weight.
        Assert.All(v.Flags, f => Assert.Equal(VerdictSeverity.Warn, f.Severity));

        // The same burst with no banned wheel bind is recorded but weighs nothing; a burst with no
        // injected messages on a banned bind is the firmware code.
        s.ConfigBindFindings.Clear();
        // The indexer throws when the code is absent, so this also asserts the zero-weight flag is
        // still emitted.
        Assert.Equal(0, Weights(SummaryGenerator.GenerateStructuredVerdict(s))["wheel_turbo_not_rule_action"]);
        s.ConfigBindFindings.Add(new ConfigBindFinding { File = "autoexec.cfg", WheelKey = "MWHEELDOWN", BannedAction = "+duck" });
        // The burst is changed in place after the banned bind is restored, so only the injected
        // count differs from the first verdict.
        s.WheelTurboBursts[0].InjectedCount = 0;
        Assert.Equal(VerdictFlag.WeightFor("wheel_turbo_firmware"), Weights(SummaryGenerator.GenerateStructuredVerdict(s))["wheel_turbo_firmware"]);

        // An end-of-session rescan that never completed is a coverage gap, not a change.
        s.FinalGameFileIntegrity = null;
        var gap = Weights(SummaryGenerator.GenerateStructuredVerdict(s));
        Assert.False(gap.ContainsKey("mid_session_file_change"));
        Assert.Equal(1, gap["mid_session_diff_incomplete"]);
    }

    [Fact]
    public void ConfigScriptFinding_NamesTheBareFile_OfAWindowsPath()
    {
        // The expectation needs the name cut at backslashes on every host; on Unix,
        // Path.GetFileName does not treat them as separators.
        var configs = new Dictionary<string, string> { [@"C:\Users\bob\cstrike\loop.cfg"] = "alias spam \"+attack; wait; -attack; wait; +attack; wait; -attack\"" };
        Assert.StartsWith("loop.cfg: ", Assert.Single(RawInputStreamAnalyzer.FindMacroLoopScripts(configs)));
    }

    /// <summary>
    /// Exceeds is null whenever coalescence is unmeasurable, and a percentage is supplied only when
    /// it is measurable.
    /// </summary>
    [Theory]
    [InlineData(50, false, null, "socd_coalescence_uncalibrated", SocdCoverageState.Uncalibrated)]
    [InlineData(50, true, false, null, SocdCoverageState.MeasuredClean)]
    [InlineData(50, true, true, "socd_coalescence_review", SocdCoverageState.Review)]
    [InlineData(0, false, null, "socd_coalescence_unmeasurable", SocdCoverageState.Unmeasurable)]
    public void SocdCoverageReport_MapsToOneCoalescenceCode(
        int movementEvents, bool measurable, bool? exceeds, string? code, SocdCoverageState state)
    {
        var s = Clean();
        s.SocdCoverage = new SocdCoverageReport
        {
            MovementEventsExamined = movementEvents, CoalescenceMeasurable = measurable,
            ExceedsReviewThreshold = exceeds, MaxWindowPercent = measurable ? 10 : null,
        };
        var v = SummaryGenerator.GenerateStructuredVerdict(s);
        Assert.Equal(state, v.SocdCoverage);
        // A report yields at most one coalescence code, and a measured, clean report adds no flag
        // and no weight.
        Assert.Equal(code is null ? Array.Empty<string>() : new[] { code }, v.Flags.Select(f => f.Code));
        Assert.Equal(code is null ? 0 : VerdictFlag.WeightFor(code), v.Weight);
    }

    /// <summary>
    /// A config contradiction keeps UsbCurated rather than upgrading it, a config signal with no
    /// attributing USB identity sets ConfigWithoutIdentity, and only no signal on either leg leaves
    /// the advisory Undetermined.
    /// </summary>
    [Theory]
    [InlineData("31E3:1402", false, null, HeAttribution.UsbCurated, false, SnapTapAdvisoryState.Capable)]
    [InlineData("31E3:1402", true, null, HeAttribution.ConfigCorroborated, false, SnapTapAdvisoryState.Capable)]
    [InlineData("31E3:1402", true, "config names another board", HeAttribution.UsbCurated, false, SnapTapAdvisoryState.Capable)]
    [InlineData("046D:C33F", true, null, HeAttribution.Unattributed, true, SnapTapAdvisoryState.Capable)]
    [InlineData("046D:C33F", false, null, HeAttribution.Unattributed, false, SnapTapAdvisoryState.Undetermined)]
    [InlineData(null, true, null, HeAttribution.Unattributed, true, SnapTapAdvisoryState.Capable)]
    public void HeAttribution_FollowsTheUsbAndConfigLegs(
        string? keyboard, bool configHe, string? contradiction, HeAttribution state, bool configWithoutIdentity,
        SnapTapAdvisoryState advisory)
    {
        var s = new SessionData
        {
            // A null keyboard stands for a failed USB scan.
            UsbDeviceScan = keyboard is null
                ? new UsbDeviceScanResult { ScanStatus = "exception" }
                : new UsbDeviceScanResult { KeyboardVidPids = new() { keyboard }, Devices = { new UsbDevice() } },
            PeripheralScan = new PeripheralScanResult { ScanStatus = "success", RapidTriggerKeyboardDetected = configHe, RapidTriggerKeyboardDetail = "Wootility" },
        };

        var r = SummaryGenerator.ClassifyHeAttribution(s, contradiction);

        Assert.Equal(state, r.State);
        Assert.Equal(configWithoutIdentity, r.ConfigWithoutIdentity);
        Assert.Equal(keyboard is not null, r.UsbScanUsable);
        // The label separates a failed scan from a usable scan that simply has no attribution.
        if (state == HeAttribution.Unattributed)
            Assert.Equal(keyboard is null ? "attribution-unknown" : "no-attribution-path", r.Label);
        Assert.Equal(advisory, SnapTapAdvisory.Evaluate(s));
    }

    /// <summary>
    /// Names must match exactly apart from case, so a suffixed backup copy is not a priority name.
    /// </summary>
    [Theory]
    [InlineData("OpenGL32.dll", true)]
    [InlineData("dinput8.dll", true)]
    [InlineData("hw.dll", false)]
    [InlineData("opengl32.dll.bak", false)]
    public void CapturePriorityDllNames_AreTheSystemDllsTheEngineLoads(string name, bool priority) =>
        Assert.Equal(priority, SummaryGenerator.IsCapturePriorityDllName(name));

    /// <summary>
    /// The whole relative path must match ignoring case, so the same file name under a subfolder is
    /// not allowed.
    /// </summary>
    [Theory]
    [InlineData("tempdecal.wad", true)]
    [InlineData("TEMPDECAL.WAD", true)]
    [InlineData("decals.wad", false)]
    [InlineData("maps/tempdecal.wad", false)]
    public void RuledAllowedPaths_AreExact_AndNoUncheckedContentIsBenign(string path, bool allowed)
    {
        Assert.Equal(allowed, SummaryGenerator.IsRuledAllowedPath(path));
        // No path paired with this hash counts as a benign variant, whether or not it is allowed.
        Assert.False(SummaryGenerator.IsKnownBenignVariant(path, "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855"));
    }

    /// <summary>
    /// Tier null means no burst; eight notches make a run and five do not, and the 50 ms row leaves
    /// two runs of four.
    /// </summary>
    [Theory]
    [InlineData("A", 10d, 10d, 10d, 10d, 10d, 10d, 10d)]    // metronomic
    [InlineData("B", 10d, 10.8, 10d, 10.8, 10d, 10.8, 10d)] // cv ≈ 0.038
    [InlineData(null, 10d, 14d, 8d, 16d, 9d, 13d, 11d)]     // a hand on the wheel
    [InlineData(null, 10d, 10d, 10d, 10d)]                  // 5 notches, under the run minimum
    [InlineData(null, 10d, 10d, 10d, 50d, 10d, 10d, 10d)]   // a 50 ms gap splits it into two short runs
    public void WheelTurbo_TiersMachinePacedRuns(string? tier, params double[] gaps)
    {
        // SingleOrDefault throws on two bursts, so every row must yield at most one.
        var bursts = new List<WheelTurboBurst>();
        WheelTurboAnalyzer.Compute(Wheel(1000, gaps), new DetectionSettings(), bursts);
        Assert.Equal(tier, bursts.SingleOrDefault()?.Tier);
    }

    [Fact]
    public void WheelTurbo_CountsNotchesPerMessage_AndKeepsTheRawStreamGateQuiet()
    {
        // Three 240-delta messages are six notches in three messages.
        var doubled = Wheel(0, 12, 12).Select(e => e with { WheelDelta = -240, Injected = true }).ToList();
        var bursts = new List<WheelTurboBurst>();
        WheelTurboAnalyzer.Compute(doubled, new DetectionSettings(), bursts);
        var b = Assert.Single(bursts);
        Assert.Equal((6, 3, 3, 12.0, "A"), (b.NotchCount, b.RealMessageCount, b.InjectedCount, b.MedianMs, b.Tier));

        // Three unambiguous raw runs with no derived bursts is evidence trimmed from the bundle;
        // the analyzer's own output over the same stream clears it.
        var s = Clean();
        // Three runs 1000 ms apart, each of seven messages 10 ms apart, with no bursts derived
        // yet.
        for (int run = 0; run < 3; run++)
            s.RawMouseEvents.AddRange(Wheel(run * 1000, 10, 10, 10, 10, 10, 10));
        Assert.Contains(SummaryGenerator.GenerateStructuredVerdict(s).Flags, f => f.Code == "mouse_stream_mismatch");

        // The analyzer writes into the session's own list, which is the list the verdict reads.
        WheelTurboAnalyzer.Compute(s.RawMouseEvents, new DetectionSettings(), s.WheelTurboBursts);
        Assert.Equal(3, s.WheelTurboBursts.Count);
        var v = SummaryGenerator.GenerateStructuredVerdict(s);
        Assert.Equal(new[] { "wheel_turbo_not_rule_action" }, v.Flags.Select(f => f.Code));
        // Bursts without a banned wheel bind weigh nothing, so the verdict stays Clean despite the
        // flag.
        Assert.Equal(VerdictSeverity.Clean, v.Severity);
    }
}
