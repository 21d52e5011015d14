/*
 * Describes one verdict finding and owns the code tables that score it. WeightFor gives a code's
 * catalog weight, and any unlisted code gets 0. VerdictSummary.Score sums flag Weight values,
 * counting the SameMeasurementCodes family once. It caps the total below FlagThreshold when every
 * flag of weight 1 or more passes IsCoverageCode. WeightRule names the steps a WeightDerivation
 * records when a weight leaves its catalog value.
 */
using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class VerdictFlag
{
    /// <summary>
    /// Matched with ordinal, case-sensitive comparison, both in SameMeasurementCodes and in the
    /// IsCoverageCode and WeightFor switches. A code spelled in another case therefore weighs 0 and
    /// joins neither set.
    /// </summary>
    public string Code { get; set; } = "";
    /// <summary>
    /// Stored apart from Weight. VerdictSummary.FlagCount counts flags whose Severity is not Clean,
    /// while verdict scoring reads only Weight.
    /// </summary>
    public VerdictSeverity Severity { get; set; }
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public string? Detail { get; set; }

    /// <summary>
    /// Per-flag severity-budget weight. 0 = info-only (Clean); 1-9 = Warn; ≥10 = Flagged.
    /// </summary>
    public int Weight { get; set; }

    /// <summary>The chain this flag's weight came down.</summary>
    [JsonIgnore]
    public WeightDerivation? Derivation { get; set; }

    /// <summary>
    /// VerdictSummary.Score caps a total built only from coverage flags at one below this, so
    /// coverage flags summing to 12 score 9 and stay Warn. No WeightFor entry exceeds 4, so
    /// reaching it takes several weighted flags.
    /// </summary>
    public const int FlagThreshold = 10;

    /// <summary>
    /// The weight of wheel_turbo_firmware, named at its entry in <see cref="WeightFor"/>.
    /// </summary>
    internal const int WheelTurboFirmwareWeight = 4;
    /// <summary>
    /// VerdictSummary.Score adds only the highest Weight among flags with these codes. Example:
    /// socd_hold 1, input_anomaly_sub5ms 4 and socd_coalescence_review 4 add 4, not 9. On a tie,
    /// the earliest such flag stays representative because the test is strictly greater. Several of
    /// these codes also pass IsCoverageCode.
    /// </summary>
    public static readonly IReadOnlySet<string> SameMeasurementCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "socd_hold",
        "fast_counterstrafe",
        "input_anomaly",
        "input_anomaly_sub1ms",
        "input_anomaly_sub5ms",
        "input_subpoll_unmeasurable",
        "evidence_stream_mismatch",
        "socd_coalescence_review",
        "socd_coalescence_unmeasurable",
        "socd_coalescence_uncalibrated",
        "socd_source_unrecorded",
        "socd_coalescence_corridor",
    };

    /// <summary>
    /// Classifies a flag as "coverage" — i.e. an attestation about the
    /// detection tool's own coverage rather than a finding against the
    /// player. Used by the verdict-gating logic to pick "coverage-only
    /// WARN" labelling.
    /// </summary>
    public static bool IsCoverageCode(string code) => code switch
    {
        "driver_scan_empty" => true,
        "session_too_short" => true,
        "driver_scan_incomplete" => true,
        "game_configs_unscanned" => true,
        "input_coverage_missing" => true,
        "game_install_ambiguous" => true,
        "socd_source_unrecorded" => true,
        "gpu_profile_unreadable" => true,
        "game_files_unscanned" => true,
        "capture_blind_window" => true,
        "movement_bind_unobservable" => true,
        "content_unverified_no_scan" => true,
        "input_subpoll_unmeasurable" => true,
        "evidence_stream_memberless" => true,
        "manifest_paths_rejected" => true,
        "recoil_coverage_missing" => true,
        "duck_usage_unmeasurable" => true,
        "session_evidence_absent" => true,
        "input_gate_discard_high" => true,
        "manifest_severity_unrecognised" => true,
        "overlay_signature_unverifiable" => true,
        "narrow_hwid_churn_unmeasurable" => true,
        "mid_session_diff_incomplete" => true,
        "vendor_macro_store_unparsed" => true,
        "driver_signature_unverifiable" => true,
        "socd_coalescence_unmeasurable" => true,
        "socd_coalescence_uncalibrated" => true,
        "wheel_duck_usage_unmeasurable" => true,
        "uncapturable_fse_gl" => true,
        "stuck_screenshot_capture" => true,
        "socd_toggle_unmeasurable" => true,
        "fast_counterstrafe" => true,
        "vendor_binding_store_unreadable" => true,
        "aim_geometry_unmeasurable" => true,
        "missing_file_classification_unavailable" => true,
        _ => false,
    };

    /// <summary>Per-flag weight lookup. Unknown codes → 0 (info-only).</summary>
    public static int WeightFor(string code) => code switch
    {
        "input_anomaly_sub5ms" => 4,
        "input_anomaly_sub1ms" => 1,
        "cheat_process" => 4,
        "cheat_signature" => 4,
        "modified_game_files" => 4,
        "vulnerable_drivers" => 4,
        "wheel_turbo_review" => 4,
        "frame_quantized_reactions" => 4,
        "mid_session_file_change" => 4,
        "input_multiply" => 4,
        "wheel_turbo_firmware" => WheelTurboFirmwareWeight,
        "wheel_bind_review" => 1,

        "game_files_unscanned" => 1,
        "input_anomaly" => 1,
        "unexpected_dlls" => 1,
        "suspicious_network" => 1,
        "input_gate_discard_high" => 1,
        "session_evidence_absent" => 1,
        "manifest_paths_rejected" => 1,
        "driver_scan_empty" => 1,
        "unsigned_drivers" => 1,
        "debugger" => 1,
        "overlay" => 1,
        "stuck_screenshot_capture" => 1,
        "evidence_stream_mismatch" => 1,
        "input_coverage_missing" => 1,
        "game_install_ambiguous" => 1,
        "game_configs_unscanned" => 1,
        "driver_scan_incomplete" => 1,
        "socd_hold" => 1,
        "movement_bind_unobservable" => 1,
        "content_unverified_no_scan" => 1,
        "hardware_fingerprint_mismatch" => 1,
        "mouse_stream_mismatch" => 1,
        "mid_session_diff_incomplete" => 1,

        "socd_coalescence_review" => 4,
        "recoil_script_config" => 4,
        "macro_loop_config" => 4,
        "injected_input_events_review" => 4,
        "proxy_dll_review" => 4,
        "injected_input_dominant_review" => 4,
        "macro_cadence_review" => 4,
        "mouse_anomaly" => 4,

        "capture_blind_window" => 0,
        "gpu_profile_override" => 0,
        "uncapturable_fse_gl" => 0,
        "duck_usage_measured" => 0,
        "fast_counterstrafe" => 0,
        "missing_stock_file" => 0,
        "shadowed_game_file" => 0,
        "mouse_bhop_assist_enabled" => 0,
        "wheel_duck_usage_measured" => 0,
        "aim_geometry_unmeasurable" => 0,
        "name_skipped_dll_observed" => 0,
        "socd_coalescence_corridor" => 0,
        "known_community_content" => 0,
        "vendor_macro_configured" => 0,
        "duck_usage_unmeasurable" => 0,
        "recoil_coverage_missing" => 0,
        "suspicious_usb" => 0,
        "bundle_incomplete" => 0,
        "session_too_short" => 0,
        "socd_toggle_unmeasurable" => 0,
        "suspicious_config_name" => 0,
        "socd_source_unrecorded" => 0,
        "gpu_profile_unreadable" => 0,
        "shadowed_engine_module" => 0,
        "input_subpoll_unmeasurable" => 0,
        "socd_toggle_state_measured" => 0,
        "overlay_crosshair_geometry" => 0,
        "evidence_stream_memberless" => 0,
        "input_gate_discard_offgame" => 0,
        "socd_coalescence_unmeasurable" => 0,
        "socd_coalescence_uncalibrated" => 0,
        "driver_signature_unverifiable" => 0,
        "wheel_duck_usage_unmeasurable" => 0,
        "injected_input_events" => 0,
        "aim_geometry_observed" => 0,
        "vendor_macro_store_unparsed" => 0,
        "wheel_turbo_not_rule_action" => 0,
        "expected_absent_unexplained" => 0,
        "bundle_upload_version_mismatch" => 0,
        "narrow_hwid_churn_unmeasurable" => 0,
        "overlay_signature_unverifiable" => 0,
        "manifest_severity_unrecognised" => 0,
        "vm" => 0,
        "he_keyboard" => 0,
        "vendor_binding_store_unreadable" => 0,
        "missing_file_classification_unavailable" => 0,

        _ => 0,
    };

    /// <summary>
    /// Weights of 0 or below give Clean, and there is no upper bound. RecomputeSeverityAndLabel
    /// passes the collapsed and possibly capped total here, not RawWeight.
    /// </summary>
    public static VerdictSeverity SeverityFromWeight(int weight) =>
        weight >= FlagThreshold ? VerdictSeverity.Flagged :
        weight >= 1 ? VerdictSeverity.Warn :
        VerdictSeverity.Clean;
}

/// <summary>
/// The weight a decline received, named for the one rule that wrote it.
/// </summary>
public enum WeightRule
{
    /// <summary>
    /// WeightRules.OperatorFor makes every member except SmallSampleFloor a Set, which replaces the
    /// running weight with the step's operand. Replay folds steps in order, so a later Set
    /// overrides earlier ones. A new member also needs entries in Token and OperatorFor, which
    /// otherwise throw ArgumentOutOfRangeException.
    /// </summary>
    FlagWeightPinned,
    PollGridArtifact,
    HallEffectDownweight,
    /// <summary>
    /// Replays as Clamp, keeping the smaller of the running weight and the operand: catalog 4 with
    /// operand 1 ends at 1, while catalog 0 stays 0.
    /// </summary>
    SmallSampleFloor,
    /// <summary>
    /// WeightDerivation.ReachedByCorroboration is true only when this rule is the last step and
    /// that step carries at least one signal.
    /// </summary>
    CorroborationEscalation,
    UncorroboratedHold,
}
