using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// The session verdict uploaded with every bundle, the HE/RT keyboard attribution, and the
/// game-file path rules the integrity scan consults.
///
/// The verdict holds one flag per catalogue code whose evidence the session carries, weighted by
/// <see cref="VerdictFlag.WeightFor"/> alone; how the flags stack is
/// <see cref="VerdictSummary.RecomputeSeverityAndLabel"/>'s business, not this class's.
/// </summary>
public static class SummaryGenerator
{
    /// <summary>
    /// DLL names the engine resolves through the DLL search order, so a copy dropped in the install
    /// root is loaded in place of the system one (a proxy DLL). These are captured first.
    /// </summary>
    private static readonly HashSet<string> CapturePriorityDllNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "opengl32.dll", "ddraw.dll", "d3d8.dll", "d3d9.dll", "dinput.dll", "dinput8.dll",
        "dsound.dll", "winmm.dll", "version.dll", "wsock32.dll", "ws2_32.dll",
    };

    /// <summary>
    /// Manifest paths the rules let a player change: the spray the game rewrites whenever the
    /// player picks a logo.
    /// </summary>
    private static readonly HashSet<string> RuledAllowedPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "tempdecal.wad",
    };

    /// <summary>
    /// Path → SHA-256 of community content confirmed harmless. Add a row only once staff have
    /// checked the content; none is confirmed in this build.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> KnownBenignVariants = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True for a DLL name that shadows a system DLL the engine loads.</summary>
    public static bool IsCapturePriorityDllName(string name) => CapturePriorityDllNames.Contains(name);

    /// <summary>True for a manifest path the rules allow the player to change.</summary>
    public static bool IsRuledAllowedPath(string relativePath) =>
        RuledAllowedPaths.Contains(relativePath.Replace('\\', '/').Trim());

    /// <summary>True when this exact content of this path is known community content.</summary>
    public static bool IsKnownBenignVariant(string relativePath, string? sha256) =>
        sha256 != null
        && KnownBenignVariants.TryGetValue(relativePath.Replace('\\', '/').Trim(), out var hashes)
        && hashes.Contains(sha256);

    /// <summary>
    /// Attributes an HE/RT keyboard from the session: the USB leg matches a curated board's
    /// VID:PID, the config leg is the vendor software's Rapid-Trigger report. Operator attestation
    /// is not in a session, so it is never reached here. <paramref name="contradictionEvidence"/>,
    /// when given, says why the config leg is not to be believed, and it then corroborates nothing.
    /// </summary>
    public static HeAttributionResult ClassifyHeAttribution(SessionData session, string? contradictionEvidence)
    {
        var usb = session.UsbDeviceScan;
        var peripheral = session.PeripheralScan;
        bool usbUsable = usb is { ScanStatus: "success", KeyboardVidPids: not null };
        bool configUsable = peripheral is { ScanStatus: "success" };
        bool curated = usbUsable && usb!.KeyboardVidPids!.Any(ProfileExtractor.CuratedKeyboardNames.ContainsKey);
        bool configHe = configUsable && peripheral!.RapidTriggerKeyboardDetected && contradictionEvidence is null;

        var state = !curated ? HeAttribution.Unattributed
            : configHe ? HeAttribution.ConfigCorroborated
            : HeAttribution.UsbCurated;
        return new HeAttributionResult(state, usbUsable, configUsable, usb?.Devices.Count ?? 0,
            peripheral?.RapidTriggerKeyboardDetail, AttestedModel: null)
        {
            ConfigWithoutIdentity = configHe && !curated,
        };
    }

    /// <summary>
    /// The verdict for one session. Each check adds at most one flag, and only when the session
    /// holds its evidence; a session with none scores Clean.
    /// </summary>
    public static VerdictSummary GenerateStructuredVerdict(SessionData session)
    {
        var flags = new List<VerdictFlag>();

        // Processes, drivers and the machine.
        Add(flags, "cheat_process", "Known cheat process running",
            session.KnownCheatProcesses.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        if (session.DriverScan is { } drivers)
        {
            Add(flags, "vulnerable_drivers", "Known-bad kernel driver loaded", drivers.SuspiciousDrivers);
            Add(flags, "unsigned_drivers", "Unsigned kernel driver loaded", drivers.UnsignedDrivers);
            // An empty list is no coverage at all; a partial one is an incomplete scan.
            Add(flags, "driver_scan_empty", "Driver scan saw no loaded drivers",
                drivers.LoadedDrivers.Count == 0 ? 1 : 0, drivers.ScanError ?? drivers.ScanStatus);
            Add(flags, "driver_scan_incomplete", "Driver scan did not complete",
                drivers.LoadedDrivers.Count > 0 && drivers.ScanStatus != "success" ? 1 : 0, drivers.ScanError ?? drivers.ScanStatus);
            Add(flags, "driver_signature_unverifiable", "Driver signatures could not be checked", drivers.SignatureCheckFailures);
        }
        Add(flags, "debugger", "Debugger attached", session.SystemEnvironment?.DebuggerAttached == true ? 1 : 0);
        Add(flags, "vm", "Running in a virtual machine", session.SystemEnvironment?.IsVirtualMachine == true ? 1 : 0,
            session.SystemEnvironment?.SystemModel);
        Add(flags, "suspicious_usb", "Suspicious USB device", session.UsbDeviceScan?.SuspiciousDevices ?? new List<string>());
        var windows = session.OverlayScans.SelectMany(s => s.SuspiciousWindows)
            .DistinctBy(w => (w.OwnerProcess, w.ClassName)).ToList();
        Add(flags, "overlay", "Suspicious window over the game", Describe(windows));
        Add(flags, "overlay_crosshair_geometry", "Overlay window shaped like a crosshair",
            Describe(windows.Where(w => w.MatchesCrosshairShape == true)));
        Add(flags, "overlay_signature_unverifiable", "Overlay owner's signature could not be checked",
            Describe(windows.Where(w => w.SignatureState is SignatureState.Unknown or SignatureState.SigningError)));
        Add(flags, "suspicious_network", "Suspicious network connection",
            session.NetworkScans.SelectMany(s => s.SuspiciousConnections).Distinct().ToList());
        Add(flags, "capture_blind_window", "Screen capture could not see the game",
            session.CapturePrecheck == "blind" ? 1 : 0);
        Add(flags, "evidence_stream_memberless", "Evidence entry with no records",
            session.MemberlessArtifacts.Select(a => a.EntryName).ToList());

        AddGameFiles(flags, session);

        // Configs.
        Add(flags, "game_configs_unscanned", "No player configs were collected", session.GameConfigs.Count == 0 ? 1 : 0);
        Add(flags, "recoil_script_config", "Config fires while turning the view",
            RawInputStreamAnalyzer.FindRecoilScripts(session.GameConfigContents));
        Add(flags, "macro_loop_config", "Config loops a game action across wait",
            RawInputStreamAnalyzer.FindMacroLoopScripts(session.GameConfigContents));
        Add(flags, "movement_bind_unobservable", "Movement bound to keys the monitor cannot see",
            MovementKeyResolver.UnobservableMovementBinds(session).ToList());

        var socd = SocdReport(session);
        AddKeyboard(flags, session, socd);
        AddWheel(flags, session);

        // Mouse and vendor software.
        Add(flags, "mouse_anomaly", "Mouse input anomaly", MouseAnomalyEpisodes.CountEpisodes(session.MouseAnomalies));
        if (session.VendorMacroStore is { } store)
        {
            Add(flags, "vendor_macro_configured", "Vendor software macro assigned",
                store.Sequences.Where(s => s.Assigned).Select(s => s.Name).ToList());
            Add(flags, "vendor_macro_store_unparsed", "Vendor macro store could not be parsed",
                store.Present && store.ParseError != null ? 1 : 0, store.ParseError);
            Add(flags, "mouse_bhop_assist_enabled", "Vendor bunny-hop assist enabled", store.BunnyHopAssistEnabled ? 1 : 0);
        }
        Add(flags, "vendor_binding_store_unreadable", "Vendor binding store could not be read",
            (session.PeripheralScan?.BindingStores ?? new List<VendorBindingStore>())
                .Where(b => b.Status is not ("ok" or "store_absent")).Select(b => $"{b.Vendor}: {b.Status}").ToList());
        var he = ClassifyHeAttribution(session, contradictionEvidence: null);
        Add(flags, "he_keyboard", "Hall-effect / Rapid-Trigger keyboard", he.State >= HeAttributionState.Consistent ? 1 : 0,
            he.DescribeForReview());

        // Server-side aim geometry, when the session carries it.
        AimGeometryAnalyzer.Compute(session, flags);

        var verdict = new VerdictSummary
        {
            Flags = flags,
            Platform = session.Platform,
            SocdCoverage = SocdCoverageOf(socd),
        };
        verdict.RecomputeSeverityAndLabel();
        return verdict;
    }

    private static void AddGameFiles(List<VerdictFlag> flags, SessionData session)
    {
        var scan = session.GameFileIntegrity;
        if (scan is null || scan.ScanStatus != "success")
            Add(flags, "game_files_unscanned", "Game files were not verified", 1,
                scan is null ? "no integrity scan" : $"{scan.ScanStatus}: {scan.ScanError ?? scan.ManifestFetchError}");
        if (scan is null)
            return;

        // Known community content is recorded, never counted as a modification.
        var benign = scan.Violations.Select(v => (v.RelativePath, v.ActualHash))
            .Concat(scan.FilesForReview.Select(f => (f.RelativePath, f.ActualHash)))
            .Where(f => IsKnownBenignVariant(f.RelativePath, f.ActualHash)).Select(f => f.RelativePath).ToList();
        Add(flags, "known_community_content", "Known community content", benign);
        Add(flags, "modified_game_files", "Modified game files",
            scan.Violations.Where(v => !IsKnownBenignVariant(v.RelativePath, v.ActualHash)).Select(v => v.RelativePath).ToList());
        Add(flags, "proxy_dll_review", "DLL that shadows a system DLL in the install",
            scan.UnexpectedDlls.Where(IsCapturePriorityDllName).ToList());
        Add(flags, "unexpected_dlls", "Unexpected DLL in the install",
            scan.UnexpectedDlls.Where(d => !IsCapturePriorityDllName(d)).ToList());
        Add(flags, "name_skipped_dll_observed", "DLL observed without a name check",
            scan.NameSkippedDlls.Select(d => d.Name).ToList());

        var missing = MissingFileClassifier.Summarize(scan.MissingFiles);
        Add(flags, "missing_stock_file", "Stock game file missing", missing.MissingStockCount,
            MissingFileClassifier.DescribeMissingStock(missing.MissingStock));
        Add(flags, "expected_absent_unexplained", "Manifest file missing", missing.ExpectedAbsentCount,
            MissingFileClassifier.DescribeProvenance(scan.MissingFiles));
        Add(flags, "missing_file_classification_unavailable", "Missing files could not be classified",
            scan.MissingFiles.Count > 0 && !MissingFileClassifier.StockListAvailable ? 1 : 0);

        Add(flags, "shadowed_game_file", "Game file shadowed by another search path",
            scan.ShadowedFiles.Where(f => !f.Matches).Select(f => f.RelativePath).ToList());
        Add(flags, "shadowed_engine_module", "Engine module shadowed by another search path",
            scan.ShadowedModules.Select(m => m.Module.Name).ToList());
        Add(flags, "manifest_paths_rejected", "Manifest paths rejected", scan.RejectedManifestPaths);
        Add(flags, "manifest_severity_unrecognised", "Manifest severities not recognised",
            scan.ManifestUnrecognisedSeverityEntries, string.Join(", ", scan.UnrecognisedSeverities));
        Add(flags, "game_install_ambiguous", "More than one game install found",
            scan.InstallCandidates.Count > 1 ? scan.InstallCandidates.Count : 0, scan.DodPathResolution);

        // The end-of-session rescan is compared only against a start scan that completed.
        if (scan.ScanStatus != "success")
            return;
        var end = session.FinalGameFileIntegrity;
        if (end is null || end.ScanStatus != "success")
        {
            Add(flags, "mid_session_diff_incomplete", "End-of-session game-file rescan did not complete", 1, end?.ScanStatus);
            return;
        }
        // A file changed when its mismatch (path and hash) appears or disappears between scans.
        var changed = Mismatches(scan);
        changed.SymmetricExceptWith(Mismatches(end));
        Add(flags, "mid_session_file_change", "Game files changed during the session",
            changed.Select(k => k[..k.IndexOf('|')]).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    private static HashSet<string> Mismatches(GameFileIntegrityResult scan) =>
        scan.Violations.Select(v => v.RelativePath + "|" + v.ActualHash)
            .Concat(scan.FilesForReview.Select(f => f.RelativePath + "|" + f.ActualHash))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static void AddKeyboard(List<VerdictFlag> flags, SessionData session, SocdCoverageReport? socd)
    {
        Add(flags, "input_coverage_missing", "Keyboard input was not captured",
            !session.InputCoverageRecorded || session.InputDiagnostics is { KeyboardHookInstalled: false } ? 1 : 0,
            session.InputDiagnostics?.HookInstallError);
        Add(flags, "session_evidence_absent", "No input or screenshots recorded",
            session.RawInputEvents.Count == 0 && session.Screenshots.Count == 0 ? 1 : 0);

        // The opposing-key family: one reversal is stored as a SOCD violation and as a reaction
        // anomaly, and VerdictSummary counts the family once.
        Add(flags, "socd_hold", "Opposing movement keys resolved by the keyboard", session.SnapTapViolations.Count);
        Add(flags, "socd_source_unrecorded", "SOCD transitions with no recorded source",
            session.SnapTapViolations.Count(v => v.Source == null));
        var reactions = session.InputAnomalies.Where(a => a.Type == AnomalyType.InhumanReaction).ToList();
        int sub1 = reactions.Count(a => a.ReactionMs < 1);
        int sub5 = reactions.Count(a => a.ReactionMs is >= 1 and < 5);
        Add(flags, "input_anomaly_sub1ms", "Reactions under 1 ms", sub1);
        Add(flags, "input_anomaly_sub5ms", "Reactions under 5 ms", sub5);
        Add(flags, "input_anomaly", "Inhumanly fast reactions", reactions.Count - sub1 - sub5);
        // Doctoring by absence: the raw stream holds sub-4 ms reversals the derived one dropped.
        int rawSub4 = RawInputStreamAnalyzer.CountSub4msOpposingReversals(session.RawInputEvents);
        Add(flags, "evidence_stream_mismatch", "Keyboard evidence missing from the derived stream",
            RawInputStreamAnalyzer.IsEvidenceTrimmed(rawSub4, sub1 + sub5) ? 1 : 0, $"raw {rawSub4}, derived {sub1 + sub5}");

        (string Code, string Label)? coalescence = SocdCoverageOf(socd) switch
        {
            SocdCoverageState.Unmeasurable => ("socd_coalescence_unmeasurable", "SOCD coalescence not measurable"),
            SocdCoverageState.Uncalibrated => ("socd_coalescence_uncalibrated", "SOCD coalescence not calibrated"),
            SocdCoverageState.Corridor => ("socd_coalescence_corridor", "Opposing reversals in the coalescence corridor"),
            SocdCoverageState.Review => ("socd_coalescence_review", "Opposing reversals coalesced beyond the review threshold"),
            _ => null,
        };
        if (coalescence is { } c)
            Add(flags, c.Code, c.Label, 1, $"{socd!.CoalescenceReason}; densest window {socd.MaxWindowPercent:0.#}%");
        var toggle = SocdToggleExposureAnalyzer.Analyze(session);
        Add(flags, "socd_toggle_state_measured", "Vendor store null-cancellation setting",
            toggle.State == SocdToggleExposure.Exposed ? 1 : 0, toggle.Describe());
        // Stores that exist but none of which read back leave the toggle unknown.
        Add(flags, "socd_toggle_unmeasurable", "Vendor store null-cancellation setting unreadable",
            toggle.State == SocdToggleExposure.NoReadableStore && session.PeripheralScan?.BindingStores.Count > 0 ? 1 : 0);

        Add(flags, "input_multiply", "Machine-regular key presses",
            session.InputMultiplicationBursts.Select(b => $"vk {b.VirtualKey} tier {b.Tier} cv {b.Cv:0.###}").ToList());
        Add(flags, "macro_cadence_review", "Keyboard macro timing",
            session.InputAnomalies.Count(a => a.Type == AnomalyType.MacroTiming));
        Add(flags, "injected_input_events", "Injected keyboard input",
            session.InputAnomalies.Count(a => a.Type == AnomalyType.InjectedInput));
    }

    private static void AddWheel(List<VerdictFlag> flags, SessionData session)
    {
        // The wheel-turbo pass: a machine-paced wheel only breaks a rule when the wheel is bound
        // to a banned action. Injected bursts come from software, the rest from the mouse itself.
        var bursts = session.WheelTurboBursts;
        bool bound = session.ConfigBindFindings.Count > 0;
        Add(flags, "wheel_bind_review", "Wheel bound to attack/crouch",
            session.ConfigBindFindings.Select(f => $"{f.File}: {f.WheelKey}->{f.BannedAction}").Distinct().ToList());
        Add(flags, "wheel_turbo_review", "Injected wheel turbo on a banned bind",
            bound ? bursts.Count(b => b.InjectedCount > 0) : 0);
        Add(flags, "wheel_turbo_firmware", "Firmware wheel turbo on a banned bind",
            bound ? bursts.Count(b => b.InjectedCount == 0) : 0);
        Add(flags, "wheel_turbo_not_rule_action", "Wheel turbo on no banned bind", bound ? 0 : bursts.Count);
        int rawRuns = RawInputStreamAnalyzer.CountUnambiguousWheelTurboRuns(session.RawMouseEvents);
        Add(flags, "mouse_stream_mismatch", "Wheel evidence missing from the derived stream",
            RawInputStreamAnalyzer.IsMouseEvidenceTrimmed(rawRuns, bursts.Count) ? 1 : 0, $"raw {rawRuns}, derived {bursts.Count}");
    }

    /// <summary>The session's SOCD coverage report, built from its raw input when none was stored.</summary>
    private static SocdCoverageReport? SocdReport(SessionData session) =>
        session.SocdCoverage
        ?? (session.RawInputEvents.Count > 0 ? SocdCoverageReporter.Build(session, session.RawInputEvents) : null);

    private static SocdCoverageState SocdCoverageOf(SocdCoverageReport? report)
    {
        if (report is null)
            return SocdCoverageState.NoInputStream;
        if (report.MovementEventsExamined == 0)
            return SocdCoverageState.Unmeasurable;
        if (!report.CoalescenceMeasurable)
            return SocdCoverageState.Uncalibrated;
        if (report.ExceedsReviewThreshold == true)
            return SocdCoverageState.Review;
        return report.MaxWindowPercent >= SocdCoalescenceAnalyzer.ReviewThresholdFor(report.PollQuantumMs)
            ? SocdCoverageState.Corridor
            : SocdCoverageState.MeasuredClean;
    }

    private static List<string> Describe(IEnumerable<SuspiciousWindow> windows) =>
        windows.Select(w => $"{w.OwnerProcess} [{w.ClassName}] {w.Title}").ToList();

    private static void Add(List<VerdictFlag> flags, string code, string label, IReadOnlyCollection<string> items) =>
        Add(flags, code, label, items.Count, string.Join("; ", items));

    /// <summary>Adds one flag for <paramref name="code"/> when <paramref name="count"/> is above zero.</summary>
    private static void Add(List<VerdictFlag> flags, string code, string label, int count, string? detail = null)
    {
        if (count <= 0)
            return;
        int weight = VerdictFlag.WeightFor(code);
        flags.Add(new VerdictFlag
        {
            Code = code,
            Label = label,
            Count = count,
            Detail = detail,
            Weight = weight,
            Severity = VerdictFlag.SeverityFromWeight(weight),
            Derivation = WeightDerivation.FromCatalog(weight),
        });
    }
}
