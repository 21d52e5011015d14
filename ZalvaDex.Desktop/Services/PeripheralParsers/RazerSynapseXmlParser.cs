using ZalvaDex.Core.Models;
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ZalvaDex.Desktop.Services.PeripheralParsers;

/// <summary>
/// Parses Razer Synapse 3 XML config files (best-effort).
///
/// This parser scans for any *.xml under the given root (or the given file itself)
/// and heuristically extracts CPI (DPI), Polling rate (Hz), Lift-off Distance (mm), Model,
/// merging values across files.
/// Status="partial" unless CPI AND PollingRate were cleanly extracted.
/// </summary>
internal sealed class RazerSynapseXmlParser : IPeripheralParser
{
    public string VendorName => "Razer Synapse 3";

    /// <summary>
    /// Any version or edition whose software name starts with this prefix is claimed, compared
    /// case-insensitively.
    /// </summary>
    public bool HandlesSoftware(string software) =>
        software.StartsWith("Razer Synapse", StringComparison.OrdinalIgnoreCase);

    public MouseConfig? TryParse(string path)
    {
        // We enumerate all *.xml under the device root and try each.
        string[] xmls = ResolveXmlFiles(path);
        // Neither an xml file nor an existing directory, or a directory with no xml files.
        if (xmls.Length == 0) return null;

        MouseConfig? merged = null;
        foreach (string xmlPath in xmls)
        {
            try
            {
                MouseConfig? cfg = TryParseFile(xmlPath);
                if (cfg is null) continue;
                if (merged is null)
                    merged = cfg;
                else
                    MergeBetter(merged, cfg);
                // Stops reading further files once all three numeric values are known; Model may
                // still be null at that point.
                if (merged.Cpi is not null && merged.PollingHz is not null && merged.LiftOffMm is not null)
                {
                    break;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Keep walking — XmlException on a malformed file shouldn't end the sweep.
            }
        }

        if (merged is null) return null;
        // Lift-off distance and model are optional for a "complete" result; only CPI and polling
        // rate decide it.
        if (merged.Cpi is null || merged.PollingHz is null)
            merged.MarkPartial();
        return merged;
    }

    private static string[] ResolveXmlFiles(string path)
    {
        // A path to a single xml file is parsed alone; a path to any other existing file yields no
        // files because it fails the directory check.
        if (File.Exists(path) && path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            return new[] { path };

        if (!Directory.Exists(path))
            return Array.Empty<string>();

        return SafeFileIngest.EnumerateFilesSafe(path, "*.xml");
    }

    private MouseConfig? TryParseFile(string filePath)
    {
        // Pre-check size before letting XmlDocument touch it — an oversized
        // profile is anomalous and shouldn't be walked at all.
        try
        {
            // A file that cannot be stat'ed, for example one deleted after enumeration, is treated
            // as unrecognised rather than thrown.
            if (new FileInfo(filePath).Length > SafeFileIngest.MaxConfigBytes) return null;
        }
        catch { return null; }

        // DTD prohibit + no resolver neutralize XXE. MaxCharactersInDocument /
        // MaxCharactersFromEntities cap entity expansion before it can inflate memory.
        var doc = new XmlDocument();
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = SafeFileIngest.MaxXmlChars,
            MaxCharactersFromEntities = SafeFileIngest.MaxXmlEntityChars,
        };
        // Shared read/write/delete access lets the scan open a profile that Synapse itself has
        // open or is replacing.
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        using (XmlReader reader = XmlReader.Create(fs, settings))
        {
            doc.Load(reader);
        }

        var config = new MouseConfig
        {
            Vendor = VendorName,
            SourceFile = filePath,
            ParsedAt = DateTime.UtcNow,
        };

        // Values found first in document order win, because TryExtractTagOrAttr never overwrites a
        // set field.
        WalkForMouseElements(doc.DocumentElement, config);

        // Nothing recognizable in this file
        if (!config.Cpi.HasValue && !config.PollingHz.HasValue &&
            !config.LiftOffMm.HasValue && config.Model is null &&
            config.AdditionalProperties.Count == 0)
        {
            // A file counts as recognised if it yields any one field, so a model name alone is
            // enough to be merged.
            return null;
        }

        return config;
    }

    // Recursion + per-node-children caps bound the walk over hostile XML.
    private const int MaxWalkDepth = 64;
    private const int MaxChildrenPerNode = 4096;

    private static void WalkForMouseElements(XmlElement? el, MouseConfig config, int depth = 0)
    {
        if (el is null) return;
        // Defense-in-depth above the XmlReader caps — hostile XML with a deeply
        // nested tree should hit a sentinel ceiling before we recurse into a
        // StackOverflow that crashes the scan process.
        if (depth > MaxWalkDepth) return;

        // Check element tag name
        // InnerText concatenates all descendant text, so a matching key only parses cleanly when
        // the element holds just the value.
        TryExtractTagOrAttr(el.LocalName, el.InnerText, config);

        // Check attributes too
        if (el.HasAttributes)
        {
            foreach (XmlAttribute attr in el.Attributes!)
            {
                TryExtractTagOrAttr(attr.LocalName, attr.Value, config);
            }
        }

        int seen = 0;
        foreach (XmlNode child in el.ChildNodes)
        {
            if (child is XmlElement childEl)
            {
                // Children beyond the cap are dropped silently, together with their subtrees.
                if (++seen > MaxChildrenPerNode) return;
                WalkForMouseElements(childEl, config, depth + 1);
            }
        }
    }

    private static void TryExtractTagOrAttr(string name, string value, MouseConfig config)
    {
        // Each name/value pair fills at most one field; the early returns stop a value from also
        // being tried against later key groups.
        if (string.IsNullOrWhiteSpace(value)) return;

        if (!config.Cpi.HasValue && IsCpiKey(name))
        {
            // Out-of-range values such as 50 or 40000 are ignored and the field stays open for a
            // later element to fill.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cpi) && cpi is >= 100 and <= 30_000)
            {
                config.Cpi = cpi;
                return;
            }
        }

        if (!config.PollingHz.HasValue && IsPollingKey(name))
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz) && hz is >= 100 and <= 10_000)
            {
                config.PollingHz = hz;
                return;
            }
        }

        if (!config.LiftOffMm.HasValue && IsLiftOffKey(name))
        {
            // Accepts strictly between 0 and 10 mm, so 1.5 passes but 0 and 10 do not.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm) && mm > 0 && mm < 10)
            {
                config.LiftOffMm = mm;
                return;
            }
        }

        if (config.Model is null && IsModelKey(name))
        {
            // Model takes the raw text without range or length checks, so it is the first
            // non-blank match.
            config.Model = value;
        }
    }

    private static void MergeBetter(MouseConfig into, MouseConfig from)
    {
        // Earlier files keep priority; a later file only fills fields that are still null.
        into.Cpi ??= from.Cpi;
        into.PollingHz ??= from.PollingHz;
        into.LiftOffMm ??= from.LiftOffMm;
        // Partial status and AdditionalProperties are not merged; only these four fields carry
        // over from later files.
        into.Model ??= from.Model;
    }

    // Synapse 3 uses different tag spellings across versions. Cover the known set.
    private static bool IsCpiKey(string name) =>
        name.Equals("DPI", StringComparison.OrdinalIgnoreCase)
        || name.Equals("CPI", StringComparison.OrdinalIgnoreCase)
        || name.Equals("CurrentDpi", StringComparison.OrdinalIgnoreCase)
        || name.Equals("DpiStage", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Sensitivity", StringComparison.OrdinalIgnoreCase);

    private static bool IsPollingKey(string name) =>
        name.Equals("PollingRate", StringComparison.OrdinalIgnoreCase)
        || name.Equals("ReportRate", StringComparison.OrdinalIgnoreCase);

    private static bool IsLiftOffKey(string name) =>
        name.Equals("LiftOffDistance", StringComparison.OrdinalIgnoreCase)
        || name.Equals("LiftOff", StringComparison.OrdinalIgnoreCase)
        || name.Equals("LOD", StringComparison.OrdinalIgnoreCase);

    private static bool IsModelKey(string name) =>
        name.Equals("Model", StringComparison.OrdinalIgnoreCase)
        || name.Equals("ProductName", StringComparison.OrdinalIgnoreCase)
        || name.Equals("DeviceName", StringComparison.OrdinalIgnoreCase);
}
