using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaDex.Core.Services
{
    /// <summary>
    /// Builds the anonymized hardware + published-cvar fingerprint for a harvested
    /// session: display settings, mouse/keyboard identity and the allowlisted cvars.
    /// Only allowlisted cvars are read; everything else is dropped here.
    /// </summary>
    public static class ProfileExtractor
    {
        /// <summary>
        /// Version of what the user consented to in the case-upload notice wording.
        /// </summary>
        public const int CurrentConsentVersion = 1;

        /// <summary>
        /// Version of the extraction algorithm that produced an upload.
        /// </summary>
        public const int CurrentExtractorVersion = 3;

        private const double DefaultMYaw = 0.022;

        /// <summary>
        /// The published cvar allowlist. Order is fixed.
        /// </summary>
        public static readonly IReadOnlyList<string> PublishedCvarAllowlist = new[]
        {
            "fps_max", "cl_cmdrate", "cl_updaterate", "ex_interp", "cl_smoothtime",
            "rate", "m_pitch", "m_yaw", "sensitivity", "zoom_sensitivity_ratio",
            "cl_lc", "cl_lw", "cl_fixtimerate",
        };

        /// <summary>
        /// Cvars read only for analysis (<see cref="ExtractAnalysisCvars"/>); never
        /// placed into <see cref="Models.ProfileExtract"/>.
        /// </summary>
        public static readonly IReadOnlyList<string> AnalysisCvarAllowlist = new[]
        {
            "m_filter", "ex_interp", "m_rawinput", "sensitivity",
            "m_yaw", "m_pitch",
            "gl_texturemode", "gl_max_size", "mp_decals", "gl_zmax", "cl_himodels",
        };

        /// <summary>
        /// Cvars read for enforcement (<see cref="ExtractEnforcementCvars"/>); never
        /// placed into <see cref="Models.ProfileExtract"/>.
        /// </summary>
        public static readonly IReadOnlyList<string> EnforcementCvarAllowlist = new[]
        {
            "gl_picmip", "gl_playermip", "gl_monolights", "gl_nocolors",
            "gl_overbright", "gl_clear", "r_fullbright", "r_lightmap", "r_luminance",
            "r_drawentities", "r_drawviewmodel", "r_dynamic",
            "r_glowshellfreq", "r_traceglow", "lightgamma", "texgamma", "fastsprites",
        };

        private static readonly string[] StandardCfgOrder = { "config.cfg", "userconfig.cfg", "autoexec.cfg" };

        /// <summary>
        /// USB vendor id of the mice served by each vendor driver software.
        /// </summary>
        private static readonly Dictionary<string, ushort> VendorMouseVids = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Logitech G HUB"] = 0x046D,
            ["SteelSeries GG"] = 0x1038,
            ["Razer Synapse 3"] = 0x1532,
            ["Wooting Wootility"] = 0x31E3,
            ["Corsair iCUE"] = 0x1B1C,
        };

        /// <summary>
        /// Containing VIDs whose USB interfaces are not physical keyboards.
        /// </summary>
        private static readonly HashSet<ushort> EmulatedKeyboardVendors = new() { 0x28DE };

        /// <summary>
        /// Name tokens for naming uncurated devices — a name matching both
        /// categories is ambiguous.
        /// </summary>
        private static readonly string[] KeyboardNameTokens =
        {
            "keyboard", "tkl", "apex", "wooting", "huntsman", "blackwidow", "keychron",
            "nuphy", "rapid", "nk87", "space65", "titan 75", "base 65",
            "60he", "65he", "68he", "70he", "75he", "80he", "87he", "he8k",
        };
        private static readonly string[] MouseNameTokens =
        {
            "mouse", "deathadder", "viper", "naga", "basilisk", "cobra",
            "orochi", "superlight", "g502", "g503", "g703", "g903", "g305", "g403",
            "rival", "sensei", "aerox", "prime wireless", "ogm", "model o", "model d", "xlite",
        };

        /// <summary>
        /// Curated device names; these win over generic descriptor names and decide
        /// the device category.
        /// </summary>
        internal static readonly Dictionary<string, string> CuratedKeyboardNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["19F5:FC69"] = "LuminKey Titan 75 HE",
                ["19F5:6120"] = "NuPhy Air75 HE",
                ["1038:1610"] = "SteelSeries Apex Pro",
                ["8968:4E4C"] = "NK87",
                ["35AB:0003"] = "Higround Base 65 Performance",
                ["31E3:1402"] = "Wooting 80HE",
            };
        private static readonly Dictionary<string, string> CuratedMouseNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["3057:2001"] = "VAXEE 4K Wireless",
                ["1532:00C1"] = "Razer Viper V3 Pro",
                ["3554:F509"] = "Pulsar X2V2",
            };

        public static Models.ProfileExtract Extract(Models.SessionData session)
        {
            var profile = new Models.ProfileExtract();

            ExtractDisplay(session, profile);
            ExtractGameVideo(session, profile);
            ExtractHardware(session, profile);

            var (perFile, effective) = ParseCvars(session.GameConfigContents, PublishedCvarAllowlist);

            // Copy effective values in allowlist order and attach any fleet-policy annotation.
            foreach (var key in PublishedCvarAllowlist)
            {
                // Only cvars actually set appear; PublishedCvarAllowlist order fixes insertion
                // order into EffectiveCvars.
                if (effective.TryGetValue(key, out var val))
                {
                    profile.EffectiveCvars[key] = val;
                    var annotation = FleetCvarPolicy.AnnotationFor(key, val);
                    if (annotation != null)
                        profile.CvarFleetPolicy[key] = annotation;
                }
            }

            foreach (var (file, vars) in perFile)
                profile.PerFileCvars[file] = vars;

            // Must run after EffectiveCvars and MouseDpi are set, since it reads both.
            ComputeDerivedStats(profile);
            return profile;
        }

        /// <summary>
        /// Extract only the enforcement-relevant cvars. Separate from
        /// <see cref="Extract"/>: this never populates ProfileExtract.
        /// </summary>
        public static Dictionary<string, string> ExtractEnforcementCvars(Models.SessionData session)
        {
            return ParseCvars(session.GameConfigContents, EnforcementCvarAllowlist).Effective;
        }

        /// <summary>
        /// Extract the cvars the analysis pipeline needs beyond what
        /// <see cref="Extract"/> reads. This never populates ProfileExtract.
        /// </summary>
        public static Dictionary<string, string> ExtractAnalysisCvars(Models.SessionData session)
        {
            return ParseCvars(session.GameConfigContents, AnalysisCvarAllowlist).Effective;
        }

        private static void ExtractDisplay(Models.SessionData session, Models.ProfileExtract profile)
        {
            var dias = session.CaptureDiagnostics;
            if (dias.Count == 0) return;

            var (dw, dh, dhz) = MostCommonResolution(dias, desktop: false);
            profile.ResolutionW = dw; profile.ResolutionH = dh; profile.ResolutionHz = dhz;
            var (tw, th, thz) = MostCommonResolution(dias, desktop: true);
            profile.DesktopW = tw; profile.DesktopH = th; profile.DesktopHz = thz;

            // Any mode change, or any monitor-covering non-borderless window in any diagnostic,
            // makes the session fullscreen; borderless is chosen only when no diagnostic shows
            // fullscreen.
            bool fullscreen = dias.Any(d => d.ModeChanged)
                || dias.Any(d => d.GameWindowCoversMonitor && !d.WindowStyleBorderless);
            profile.DisplayMode = fullscreen ? "fullscreen"
                : dias.Any(d => d.WindowStyleBorderless) ? "borderless"
                : "windowed";
        }

        /// <summary>Most-observed display triplet across diagnostics, or all-null
        /// when no diagnostic carried a valid width and height.</summary>
        private static (int? W, int? H, int? Hz) MostCommonResolution(
            IReadOnlyList<Models.CaptureDiagnostic> diags, bool desktop)
        {
            var counts = new Dictionary<(int, int, int), int>();
            foreach (var dia in diags)
            {
                int w = desktop ? dia.DesktopWidth : dia.DisplayWidth;
                int h = desktop ? dia.DesktopHeight : dia.DisplayHeight;
                int hz = desktop ? dia.DesktopRefreshHz : dia.DisplayRefreshHz;
                // Rows without a positive width and height are skipped; the refresh rate is not
                // checked here.
                if (w <= 0 || h <= 0) continue;
                var key = (w, h, hz);
                counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
            }
            if (counts.Count == 0) return (null, null, null);
            // Ties between equally common triplets take whichever the dictionary enumerates first,
            // which is not guaranteed to be stable.
            var best = counts.OrderByDescending(kv => kv.Value).First().Key;
            // A non-positive refresh rate is reported as null while width and height are kept.
            return (best.Item1, best.Item2, best.Item3 > 0 ? best.Item3 : null);
        }

        private static void ExtractGameVideo(Models.SessionData session, Models.ProfileExtract profile)
        {
            // Only a scan with status "success" is used; otherwise all game-video fields keep
            // their defaults.
            if (session.GameVideoSettings is not { ScanStatus: "success" } gvs) return;
            if (gvs.Width is > 0 && gvs.Height is > 0)
            {
                profile.GameResolutionW = gvs.Width;
                profile.GameResolutionH = gvs.Height;
            }
            // Colour depth and windowed flag are copied even when the resolution was rejected.
            profile.GameColorDepth = gvs.Bpp;
            profile.GameWindowed = gvs.Windowed;
        }

        private static void ExtractHardware(Models.SessionData session, Models.ProfileExtract profile)
        {
            var mouse = session.MouseConfig;
            // Vendor driver values are only trusted when that vendor's mouse is
            // present in the same-day usb_scan.
            bool vendorConnected = mouse != null
                && VendorMouseConnected(mouse.Vendor, session.UsbDeviceScan);
            // The vendor check fails open, so with no USB scan or an unknown vendor the driver
            // values are copied anyway.
            if (mouse != null && vendorConnected)
            {
                profile.MouseModel = NullIfBlank(mouse.Model);
                profile.MouseVendor = NullIfBlank(mouse.Vendor);
                profile.MouseDpi = mouse.Cpi;
                profile.MousePollingHz = mouse.PollingHz;
                profile.MouseLiftOffMm = mouse.LiftOffMm;
            }

            // Name any mouse the vendor driver software didn't from the USB descriptors.
            if (profile.MouseModel is null)
            {
                var (usbMouse, usbMfr) = ResolveMouseFromUsb(session.UsbDeviceScan);
                profile.MouseModel = usbMouse;
                if (profile.MouseVendor is null) profile.MouseVendor = usbMfr;
            }

            profile.KeyboardModel = ResolveKeyboardModel(session.UsbDeviceScan, mouse);
        }

        /// <summary>
        /// Whether a vendor-specific driver's cached values belong to a connected
        /// mouse. No usb_scan, or an unknown vendor, fails open.
        /// </summary>
        private static bool VendorMouseConnected(string? vendor, Models.UsbDeviceScanResult? usb)
        {
            // A missing mouse list or unknown vendor returns true; an empty list returns false.
            if (usb?.MouseVidPids == null) return true;
            if (vendor == null || !VendorMouseVids.TryGetValue(vendor, out var vid)) return true;
            // VIDs are matched as four uppercase hex digits plus ':', the same format the
            // resolvers build.
            string prefix = $"{vid:X4}:";
            return usb.MouseVidPids.Any(vp => vp.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private enum DeviceCategory { Unknown, Mouse, Keyboard }

        /// <summary>
        /// Name a mouse from the USB scan: the best-scoring device on a mouse VID:PID
        /// that is not classified as a keyboard. Receivers are used only as a fallback.
        /// </summary>
        private static (string? Model, string? Vendor) ResolveMouseFromUsb(Models.UsbDeviceScanResult? usb)
        {
            if (usb?.Devices == null || usb.Devices.Count == 0) return (null, null);
            if (usb.MouseVidPids == null || usb.MouseVidPids.Count == 0) return (null, null);

            var mouseVidPidSet = new HashSet<string>(usb.MouseVidPids, StringComparer.OrdinalIgnoreCase);
            var keyboardVidPidSet = usb.KeyboardVidPids != null
                ? new HashSet<string>(usb.KeyboardVidPids, StringComparer.OrdinalIgnoreCase)
                : null;

            // One model per desk, deterministically; a device not also on the
            // keyboard VID:PID set is preferred.
            string? model = null, mfr = null, bestReceiverName = null, bestReceiverMfr = null;
            string bestModelKey = "", bestReceiverKey = "";
            int bestModelScore = int.MinValue, bestReceiverScore = int.MinValue;
            foreach (var d in usb.Devices)
            {
                string vidpid = $"{d.VendorId:X4}:{d.ProductId:X4}";
                if (!mouseVidPidSet.Contains(vidpid)) continue;
                // Devices from emulated-keyboard vendors are skipped even when listed as mice.
                if (EmulatedKeyboardVendors.Contains(d.VendorId)) continue;
                var name = MouseName(d, vidpid);
                if (name is null || IsHubName(name)) continue;
                var category = Classify(vidpid, name);
                // Devices classified as keyboards are dropped, but Unknown ones still compete,
                // only scoring lower than named mice.
                if (category == DeviceCategory.Keyboard) continue;

                // Weights: a name-classified mouse (8) outranks a real manufacturer (4), which
                // outranks not being on the keyboard set (3) and non-generic product (2) or bus
                // names (1).
                int score = 0;
                if (category == DeviceCategory.Mouse) score += 8;
                if (keyboardVidPidSet != null && !keyboardVidPidSet.Contains(vidpid)) score += 3;
                if (HasRealManufacturer(d.Manufacturer)) score += 4;
                if (!IsGenericUsbName(d.ProductName)) score += 2;
                if (!IsGenericUsbName(d.BusReportedName)) score++;

                // Score decides; ties break on lexicographic vidpid, never row order.
                if (IsReceiverName(name))
                {
                    // Ties replace the current best only when it already exists and the new
                    // VID:PID sorts lower, giving the same pick for any device ordering.
                    if (score > bestReceiverScore
                        || (score == bestReceiverScore && bestReceiverKey != ""
                            && string.CompareOrdinal(vidpid, bestReceiverKey) < 0))
                    { bestReceiverScore = score; bestReceiverName = name; bestReceiverMfr = d.Manufacturer?.Trim(); bestReceiverKey = vidpid; }
                }
                else if (score > bestModelScore
                    || (score == bestModelScore && bestModelKey != ""
                        && string.CompareOrdinal(vidpid, bestModelKey) < 0))
                { bestModelScore = score; model = name; mfr = d.Manufacturer?.Trim(); bestModelKey = vidpid; }
            }

            // Fall back to the receiver name only when it is not a generic one.
            if (model == null && bestReceiverName != null && !IsGenericReceiverName(bestReceiverName))
            { model = bestReceiverName; mfr = bestReceiverMfr; }

            bool mfrUseful = HasRealManufacturer(mfr);
            // A manufacturer that is blank or starts with '(' is reported as null, even when the
            // model name is kept.
            return (model, mfrUseful ? mfr : null);
        }

        private static string? MouseName(Models.UsbDevice d, string vidpid)
        {
            // The bus-reported name wins over the curated name; the curated name is only used when
            // the bus name is generic or blank.
            if (!IsGenericUsbName(d.BusReportedName)) return d.BusReportedName.Trim();
            if (CuratedMouseNames.TryGetValue(vidpid, out var c)) return c;
            if (!IsGenericUsbName(d.ProductName)) return d.ProductName.Trim();
            return null;
        }

        private static bool IsReceiverName(string name)
            => name.Contains("Receiver", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Dongle", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whole-word hub match.
        /// </summary>
        private static bool IsHubName(string name)
            => System.Text.RegularExpressions.Regex.IsMatch(name, @"\bhub\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>Generic receiver names that identify no particular mouse.</summary>
        private static bool IsGenericReceiverName(string name)
        {
            string n = name.Trim();
            return n.Equals("USB Receiver", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Receiver", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Wireless Receiver", StringComparison.OrdinalIgnoreCase)
                || n.Equals("USB Wireless Receiver", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Nano Receiver", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Dongle", StringComparison.OrdinalIgnoreCase)
                || n.Equals("USB Dongle", StringComparison.OrdinalIgnoreCase);
        }

        private static string? ResolveKeyboardModel(Models.UsbDeviceScanResult? usb, Models.MouseConfig? mouse)
        {
            if (usb?.Devices == null || usb.Devices.Count == 0) return null;
            if (usb.KeyboardVidPids == null || usb.KeyboardVidPids.Count == 0) return null;

            var kbSet = new HashSet<string>(usb.KeyboardVidPids, StringComparer.OrdinalIgnoreCase);
            string? vendorMouseModel = NullIfBlank(mouse?.Model);
            // An uncategorised device whose VID:PID also carries a mouse is not
            // trusted as the keyboard.
            var mouseSet = usb.MouseVidPids != null
                ? new HashSet<string>(usb.MouseVidPids, StringComparer.OrdinalIgnoreCase)
                : null;

            // Score-ranked rather than first-with-a-name, same scoring as
            // ResolveMouseFromUsb plus a bonus for curated names.
            string? result = null;
            int best = int.MinValue;
            string bestKey = "";
            foreach (var d in usb.Devices)
            {
                string vidpid = $"{d.VendorId:X4}:{d.ProductId:X4}";
                if (!kbSet.Contains(vidpid)) continue;
                if (EmulatedKeyboardVendors.Contains(d.VendorId)) continue;
                var name = KeyboardName(d, vidpid);
                if (name is null) continue;
                // A device whose name contains the vendor software's mouse model is treated as
                // that mouse, not the keyboard.
                if (vendorMouseModel != null && name.Contains(vendorMouseModel, StringComparison.OrdinalIgnoreCase)) continue;
                if (IsReceiverName(name) || IsHubName(name)) continue;
                var category = Classify(vidpid, name);
                if (category == DeviceCategory.Mouse) continue;
                // An Unknown device is rejected when its VID:PID also appears in the mouse list.
                if (category == DeviceCategory.Unknown && mouseSet != null && mouseSet.Contains(vidpid)) continue;

                int score = 0;
                if (category == DeviceCategory.Keyboard) score += 8;
                if (HasRealManufacturer(d.Manufacturer)) score += 4;
                // Curated VID:PIDs also classify as Keyboard, so they get both the 8 and this 2.
                if (CuratedKeyboardNames.ContainsKey(vidpid)) score += 2;
                if (!IsGenericUsbName(d.ProductName)) score += 2;
                if (!IsGenericUsbName(d.BusReportedName)) score++;
                // Score decides; ties break on lexicographic vidpid, never row order.
                if (score > best || (score == best && bestKey != ""
                    && string.CompareOrdinal(vidpid, bestKey) < 0))
                { best = score; result = name; bestKey = vidpid; }
            }
            return result;
        }

        private static string? KeyboardName(Models.UsbDevice d, string vidpid)
        {
            if (!IsGenericUsbName(d.BusReportedName)) return d.BusReportedName.Trim();
            if (CuratedKeyboardNames.TryGetValue(vidpid, out var c)) return c;
            if (!IsGenericUsbName(d.ProductName)) return d.ProductName.Trim();
            return null;
        }

        private static bool HasRealManufacturer(string? mfr)
        {
            var m = mfr?.Trim();
            // A manufacturer starting with '(' is treated as a placeholder rather than a real
            // name.
            return !string.IsNullOrEmpty(m) && !m.StartsWith('(');
        }

        /// <summary>
        /// Keyboard vs mouse classification. Curated devices are authoritative;
        /// otherwise the name tokens decide, and a name matching both or neither
        /// list is unknown.
        /// </summary>
        private static DeviceCategory Classify(string vidpid, string name)
        {
            // Curated keyboard entries are checked first, so a VID:PID in both curated tables
            // counts as a keyboard.
            if (CuratedKeyboardNames.ContainsKey(vidpid)) return DeviceCategory.Keyboard;
            if (CuratedMouseNames.ContainsKey(vidpid)) return DeviceCategory.Mouse;
            if (string.IsNullOrWhiteSpace(name)) return DeviceCategory.Unknown;
            var n = name.Trim();
            bool kb = KeyboardNameTokens.Any(t => n.Contains(t, StringComparison.OrdinalIgnoreCase));
            bool mo = MouseNameTokens.Any(t => n.Contains(t, StringComparison.OrdinalIgnoreCase));
            // A name matching tokens from both lists, or from neither, is Unknown.
            if (kb == mo) return DeviceCategory.Unknown;
            return mo ? DeviceCategory.Mouse : DeviceCategory.Keyboard;
        }

        /// <summary>Default Windows driver names that identify an unknown chip, not a board.</summary>
        private static bool IsGenericUsbName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            var n = name.Trim();
            return n.Equals("USB Input Device", StringComparison.OrdinalIgnoreCase)
                || n.Equals("USB Composite Device", StringComparison.OrdinalIgnoreCase)
                || n.Equals("USB Keyboard", StringComparison.OrdinalIgnoreCase)
                || n.Equals("HID Keyboard Device", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Keyboard", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// eDPI and cm/360 from mouse DPI, sensitivity and m_yaw (default 0.022).
        /// </summary>
        public static void ComputeDerivedStats(Models.ProfileExtract profile)
        {
            // Both stats need a positive DPI and a positive, invariant-culture sensitivity;
            // otherwise Edpi and Cm360 are left untouched.
            if (profile.MouseDpi is not > 0) return;
            if (!profile.EffectiveCvars.TryGetValue("sensitivity", out var sensText)) return;
            if (!double.TryParse(sensText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var sens) || sens <= 0) return;

            double dpi = profile.MouseDpi.Value;
            // eDPI is DPI times sensitivity, rounded to one decimal; 800 DPI at sensitivity 1.5
            // gives 1200.0.
            profile.Edpi = Math.Round(dpi * sens, 1);

            // A missing, unparsable, zero or negative m_yaw falls back to the default, so cm/360
            // is still produced whenever DPI and sensitivity are valid.
            double myaw = DefaultMYaw;
            if (profile.EffectiveCvars.TryGetValue("m_yaw", out var myawText)
                && double.TryParse(myawText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var myawParsed) && myawParsed > 0)
                myaw = myawParsed;

            // Worked example: 800 DPI, sensitivity 2.0, m_yaw 0.022 gives 360 / (0.022 * 2.0) =
            // 8181.8 counts per turn, / 800 = 10.23 inches, * 2.54 = 26.0 cm per 360.
            double cm360 = (360.0 / (myaw * sens)) / dpi * 2.54;
            profile.Cm360 = Math.Round(cm360, 1);
        }

        /// <summary>
        /// Parse allowlisted cvars out of every .cfg in the gathered config contents:
        /// per-file values, and the effective values after execution order.
        /// </summary>
        public static (Dictionary<string, Dictionary<string, string>> PerFile,
                       Dictionary<string, string> Effective) ParseCvars(
            IReadOnlyDictionary<string, string> gameConfigContents,
            IReadOnlyList<string> allowlist)
        {
            var allowed = new HashSet<string>(allowlist, StringComparer.OrdinalIgnoreCase);

            var perFile = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Per-file values are parsed independently of exec order; a file only appears here if
            // it set at least one allowlisted cvar, and files never reached by exec still appear.
            foreach (var (fileName, content) in gameConfigContents)
            {
                var vars = ParseFileCvars(content, allowed);
                if (vars.Count > 0)
                    perFile[fileName] = vars;
            }

            // Execution-order resolution: config.cfg, then userconfig.cfg, then
            // autoexec.cfg, following exec statements inline where they appear.
            var effective = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Later files in this order override earlier ones, so a cvar set in both config.cfg
            // and autoexec.cfg takes the autoexec.cfg value.
            foreach (var fileName in StandardCfgOrder)
                ApplyEffectiveWithExec(gameConfigContents, fileName, allowed, effective, visiting, 0);

            return (perFile, effective);
        }

        private const int MaxExecDepth = 8;

        private static void ApplyEffectiveWithExec(
            IReadOnlyDictionary<string, string> contents,
            string fileName,
            HashSet<string> allow,
            Dictionary<string, string> effective,
            HashSet<string> visited,
            int depth)
        {
            // Depth counts nested exec hops from a standard file; a chain deeper than MaxExecDepth
            // is dropped silently, and the cfgs it would have run never apply.
            if (depth > MaxExecDepth) return;
            string name = fileName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
                ? fileName : fileName + ".cfg";
            // The visited set is shared across all three standard files, so a file already run
            // through an exec is not run again as a standard file, and a cycle stops at its second
            // entry.
            if (!visited.Add(name.ToLowerInvariant())) return; // cycle guard
            var content = FindContent(contents, name);
            if (content == null) return;

            foreach (var rawLine in content.Split('\n'))
            {
                var line = StripComment(rawLine);
                foreach (var stmt in SplitStatements(line))
                {
                    var tokens = Tokenize(stmt);
                    // Statements with a name but no value, such as a bare command, are skipped, as
                    // are exec lines with no target.
                    if (tokens.Count < 2) continue;
                    if (tokens[0].Equals("exec", StringComparison.OrdinalIgnoreCase))
                    {
                        // The nested file is applied at the point of the exec, so its values
                        // override earlier lines and are in turn overridden by later lines in the
                        // calling file.
                        ApplyEffectiveWithExec(contents, tokens[1], allow, effective, visited, depth + 1);
                        continue;
                    }
                    if (!allow.Contains(tokens[0])) continue;
                    // Cap value length to discard pathological content (a real cvar value is short).
                    if (tokens[1].Length > MaxCvarValueLen) continue;
                    // Keys are lower-cased so the effective map has one entry per cvar regardless
                    // of case in the cfg; the last assignment in execution order wins.
                    effective[tokens[0].ToLowerInvariant()] = tokens[1];
                }
            }
        }

        /// <summary>Longest cvar value accepted.</summary>
        private const int MaxCvarValueLen = 64;

        /// <summary>Exact, then basename case-insensitive fallback.</summary>
        private static string? FindContent(IReadOnlyDictionary<string, string> contents, string name)
        {
            // An exact key match is tried across all entries before any basename match, so a
            // root-level file beats a same-named file in a subfolder.
            foreach (var (key, val) in contents)
                if (key.Equals(name, StringComparison.OrdinalIgnoreCase)) return val;
            foreach (var (key, val) in contents)
            {
                // Only '/' is treated as a separator; the basename is the text after the last one.
                string basename = key.Contains('/') ? key[(key.LastIndexOf('/') + 1)..] : key;
                if (basename.Equals(name, StringComparison.OrdinalIgnoreCase)) return val;
            }
            return null;
        }

        private static Dictionary<string, string> ParseFileCvars(string text, HashSet<string> allow)
        {
            var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawLine in text.Split('\n'))
            {
                var line = StripComment(rawLine);
                foreach (var stmt in SplitStatements(line))
                {
                    var tokens = Tokenize(stmt);
                    if (tokens.Count < 2) continue;
                    var key = tokens[0];
                    if (!allow.Contains(key)) continue;
                    // Cap value length to discard pathological content (a real cvar value is short).
                    if (tokens[1].Length > MaxCvarValueLen) continue;
                    vars[key.ToLowerInvariant()] = tokens[1];
                }
            }
            return vars;
        }

        /// <summary>HL1 "//" comment stripping, respecting double-quoted strings.</summary>
        private static string StripComment(string line)
        {
            bool inQuote = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A quote toggles quoting, so an unbalanced quote makes the rest of the line count
                // as quoted and keeps any "//" that follows.
                if (c == '"') { inQuote = !inQuote; continue; }
                if (!inQuote && c == '/' && i + 1 < line.Length && line[i + 1] == '/')
                    return line[..i];
            }
            return line;
        }

        /// <summary>Split a line on ';', honouring quoted strings (a ';' inside
        /// a quoted name/value doesn't start a new statement).</summary>
        private static IEnumerable<string> SplitStatements(string line)
        {
            bool inQuote = false;
            int start = 0;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { inQuote = !inQuote; continue; }
                if (!inQuote && c == ';')
                {
                    // An empty statement from ";;" or a leading ';' is yielded too; it tokenises
                    // to nothing and is skipped by the caller.
                    yield return line[start..i];
                    start = i + 1;
                }
            }
            // A trailing ';' yields no extra empty statement.
            if (start < line.Length) yield return line[start..];
        }

        /// <summary>
        /// Tokenise on whitespace, with optional double-quotes around a token.
        /// Not a full cfg tokeniser.
        /// </summary>
        private static List<string> Tokenize(string stmt)
        {
            var tokens = new List<string>();
            int i = 0, n = stmt.Length;
            while (i < n)
            {
                while (i < n && char.IsWhiteSpace(stmt[i])) i++;
                if (i >= n) break;
                if (stmt[i] == '"')
                {
                    i++;
                    int start = i;
                    while (i < n && stmt[i] != '"') i++;
                    tokens.Add(stmt[start..i]);
                    if (i < n) i++; // closing quote
                }
                else
                {
                    int start = i;
                    while (i < n && !char.IsWhiteSpace(stmt[i]) && stmt[i] != '"') i++;
                    tokens.Add(stmt[start..i]);
                }
            }
            return tokens;
        }

        private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
