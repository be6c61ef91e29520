/*
 * Defines a fixed catalog of camera controls, each with a case-insensitive key, a display label, a
 * formatting kind, a live-view flag and an ordered list of capability candidates. The static
 * constructor indexes that list into a lookup map. Callers find a spec by key, and
 * TryResolveCapability then picks the first candidate the device supports. Raw device values
 * become strings either as plain unsigned numbers (GetRawValueString) or through per-format label
 * tables (FormatValue). An extension method reads an enum capability only when the device supports
 * it and reports its type as enum, and turns any exception into false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Nikon;

namespace NikonSdkBridge
{
    /// <summary>
    /// Describes one control, with every property set only in the constructor; CapabilityCandidates
    /// is in preference order for TryResolveCapability.
    /// </summary>
    internal sealed class NikonControlSpec
    {
        public NikonControlSpec(string key, string label, NikonControlFormat format, bool requiresLiveView, params eNkMAIDCapability[] capabilityCandidates)
        {
            Key = key;
            Label = label;
            Format = format;
            RequiresLiveView = requiresLiveView;
            // Passing an explicit null for the params array yields an empty list instead, so
            // CapabilityCandidates is never null and resolving such a spec simply returns false.
            CapabilityCandidates = capabilityCandidates ?? Array.Empty<eNkMAIDCapability>();
        }

        public string Key { get; private set; }
        public string Label { get; private set; }
        public NikonControlFormat Format { get; private set; }
        public bool RequiresLiveView { get; private set; }
        public IReadOnlyList<eNkMAIDCapability> CapabilityCandidates { get; private set; }
    }

    internal static class NikonControlCatalog
    {
        /// <summary>
        /// The comparer is case-insensitive, so "ISO" and "iso" find the same spec; the static
        /// constructor fills this map from SupportedControls.
        /// </summary>
        private static readonly Dictionary<string, NikonControlSpec> ControlMap =
            new Dictionary<string, NikonControlSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Candidate order decides which capability is used, e.g. "iso" tries ISOControlSensitivity
        /// before Sensitivity; evfafmode is the only entry flagged as requiring live view.
        /// </summary>
        public static readonly IReadOnlyList<NikonControlSpec> SupportedControls = new List<NikonControlSpec>
        {
            new NikonControlSpec("aemode", "Exposure Mode", NikonControlFormat.ExposureMode, false, eNkMAIDCapability.kNkMAIDCapability_ExposureMode),
            new NikonControlSpec("imagequality", "Image Quality", NikonControlFormat.Generic, false, eNkMAIDCapability.kNkMAIDCapability_QualityModeNew, eNkMAIDCapability.kNkMAIDCapability_CompressionLevel),
            new NikonControlSpec("drivemode", "Drive Mode", NikonControlFormat.Generic, false, eNkMAIDCapability.kNkMAIDCapability_DriveMode, eNkMAIDCapability.kNkMAIDCapability_LiveViewDriveMode),
            new NikonControlSpec("meteringmode", "Metering Mode", NikonControlFormat.MeteringMode, false, eNkMAIDCapability.kNkMAIDCapability_MeteringMode),
            new NikonControlSpec("iso", "ISO", NikonControlFormat.Iso, false, eNkMAIDCapability.kNkMAIDCapability_ISOControlSensitivity, eNkMAIDCapability.kNkMAIDCapability_Sensitivity),
            new NikonControlSpec("shutterspeed", "Shutter Speed", NikonControlFormat.Generic, false, eNkMAIDCapability.kNkMAIDCapability_ShutterSpeed),
            new NikonControlSpec("aperture", "Aperture", NikonControlFormat.Generic, false, eNkMAIDCapability.kNkMAIDCapability_Aperture),
            new NikonControlSpec("exposurecompensation", "Exposure Compensation", NikonControlFormat.Generic, false, eNkMAIDCapability.kNkMAIDCapability_ExposureComp),
            new NikonControlSpec("picturestyle", "Picture Style", NikonControlFormat.PictureStyle, false, eNkMAIDCapability.kNkMAIDCapability_PictureControl, eNkMAIDCapability.kNkMAIDCapability_ImageSetting),
            new NikonControlSpec("focusmode", "Focus Mode", NikonControlFormat.FocusMode, false, eNkMAIDCapability.kNkMAIDCapability_FocusMode),
            new NikonControlSpec("evfafmode", "Live View AF Mode", NikonControlFormat.LiveViewAfMode, true, eNkMAIDCapability.kNkMAIDCapability_AFModeAtLiveView, eNkMAIDCapability.kNkMAIDCapability_LiveViewAF)
        };

        /// <summary>
        /// Keys are raw numeric values read from the device; a value with no entry, such as 4, is
        /// shown by FormatValue as its decimal text "4".
        /// </summary>
        private static readonly Dictionary<uint, string> ExposureModeLabels = new Dictionary<uint, string>
        {
            { 0U, "P" }, { 1U, "A" }, { 2U, "S" }, { 3U, "M" }, { 5U, "Auto" }, { 6U, "Portrait" },
            { 7U, "Landscape" }, { 8U, "Close-up" }, { 9U, "Sports" }, { 10U, "Night Portrait" },
            { 11U, "Night Landscape" }, { 12U, "Child" }, { 13U, "Flash Off" }, { 14U, "Scene" },
            { 15U, "U1" }, { 16U, "U2" }, { 17U, "Effects" }
        };

        private static readonly Dictionary<uint, string> MeteringModeLabels = new Dictionary<uint, string>
        {
            { 0U, "Matrix" }, { 1U, "Center-weighted" }, { 2U, "Spot" }, { 3U, "AF-spot" }, { 4U, "Highlight-weighted" }
        };

        private static readonly Dictionary<uint, string> FocusModeLabels = new Dictionary<uint, string>
        {
            { 0U, "MF" }, { 1U, "AF-S" }, { 2U, "AF-C" }, { 3U, "AF-A" }, { 4U, "AF-F" }, { 16U, "AF" }, { 17U, "Macro" }, { 18U, "Infinity" }
        };

        private static readonly Dictionary<uint, string> LiveViewAfModeLabels = new Dictionary<uint, string>
        {
            { 0U, "Face detect / AF-S" }, { 1U, "Wide / AF-C" }, { 2U, "Normal / AF-F" }, { 3U, "Subject tracking / MF fixed" }, { 4U, "MF selected" }
        };

        /// <summary>
        /// 0 has its own entry, so it is shown as "Undefined" rather than "0".
        /// </summary>
        private static readonly Dictionary<uint, string> PictureStyleLabels = new Dictionary<uint, string>
        {
            { 0U, "Undefined" }, { 1U, "Standard" }, { 2U, "Neutral" }, { 3U, "Vivid" }, { 4U, "Monochrome" },
            { 5U, "Portrait" }, { 6U, "Landscape" }, { 7U, "Flat" }, { 101U, "Option 1" }, { 102U, "Option 2" },
            { 103U, "Option 3" }, { 104U, "Option 4" }, { 201U, "Custom 1" }, { 202U, "Custom 2" }, { 203U, "Custom 3" },
            { 204U, "Custom 4" }, { 205U, "Custom 5" }, { 206U, "Custom 6" }, { 207U, "Custom 7" }, { 208U, "Custom 8" }, { 209U, "Custom 9" }
        };

        /// <summary>
        /// Static field initializers run in textual order before this body, so SupportedControls is
        /// already built when the loop runs; a duplicate key would replace the earlier spec,
        /// because the indexer is used rather than Add.
        /// </summary>
        static NikonControlCatalog()
        {
            foreach (var spec in SupportedControls)
            {
                ControlMap[spec.Key] = spec;
            }
        }

        public static bool TryGetControl(string key, out NikonControlSpec spec)
        {
            // A null key is looked up as the empty string, which matches no entry, so the method
            // returns false instead of throwing ArgumentNullException.
            return ControlMap.TryGetValue(key ?? string.Empty, out spec);
        }

        /// <summary>
        /// Walks the candidates in order and returns the first one the device supports; e.g. for
        /// drivemode, if DriveMode is unsupported but LiveViewDriveMode is supported,
        /// LiveViewDriveMode is returned.
        /// </summary>
        public static bool TryResolveCapability(NikonDevice device, NikonControlSpec spec, out eNkMAIDCapability capability)
        {
            foreach (var candidate in spec.CapabilityCandidates)
            {
                if (device.SupportsCapability(candidate))
                {
                    capability = candidate;
                    return true;
                }
            }

            // Reached when the list is empty or no candidate is supported; the out value is only a
            // placeholder, so callers must check the return value.
            capability = default(eNkMAIDCapability);
            return false;
        }

        /// <summary>
        /// Strings pass through unchanged and null becomes empty; other convertible values are
        /// rendered as unsigned integer text, e.g. a double 3.6 rounds to "4" and true becomes "1".
        /// </summary>
        public static string GetRawValueString(object rawValue)
        {
            if (rawValue == null)
            {
                return string.Empty;
            }

            var stringValue = rawValue as string;
            if (stringValue != null)
            {
                return stringValue;
            }

            if (rawValue is IConvertible)
            {
                try
                {
                    // Negative or out-of-range values throw OverflowException, and unparseable
                    // strings never get here; any exception is swallowed so the value falls
                    // through to plain invariant text below.
                    return Convert.ToUInt32(rawValue, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }

            // Also handles non-IConvertible objects, using their invariant string form.
            return Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Applies the same unsigned conversion and then chooses a rendering by spec.Format; e.g.
        /// ExposureMode 3 gives "M", Iso 0 gives "Auto", and Iso 400 gives "400".
        /// </summary>
        public static string FormatValue(NikonControlSpec spec, object rawValue)
        {
            if (rawValue == null)
            {
                return string.Empty;
            }

            var stringValue = rawValue as string;
            if (stringValue != null)
            {
                return stringValue;
            }

            uint numericValue;
            try
            {
                // Unlike GetRawValueString, there is no IConvertible check here, so a
                // non-convertible object throws InvalidCastException, which the catch turns into
                // its invariant string.
                numericValue = Convert.ToUInt32(rawValue, CultureInfo.InvariantCulture);
            }
            catch
            {
                return Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            switch (spec.Format)
            {
                case NikonControlFormat.ExposureMode:
                    return FormatFromMap(ExposureModeLabels, numericValue, numericValue.ToString(CultureInfo.InvariantCulture));
                case NikonControlFormat.MeteringMode:
                    return FormatFromMap(MeteringModeLabels, numericValue, numericValue.ToString(CultureInfo.InvariantCulture));
                case NikonControlFormat.Iso:
                    // Iso has no label table; 0 is its only special value.
                    return numericValue == 0U ? "Auto" : numericValue.ToString(CultureInfo.InvariantCulture);
                case NikonControlFormat.FocusMode:
                    return FormatFromMap(FocusModeLabels, numericValue, numericValue.ToString(CultureInfo.InvariantCulture));
                case NikonControlFormat.LiveViewAfMode:
                    return FormatFromMap(LiveViewAfModeLabels, numericValue, numericValue.ToString(CultureInfo.InvariantCulture));
                case NikonControlFormat.PictureStyle:
                    return FormatFromMap(PictureStyleLabels, numericValue, numericValue.ToString(CultureInfo.InvariantCulture));
                // Generic controls such as shutter speed, aperture and exposure compensation show
                // the bare unsigned number.
                default:
                    return numericValue.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A label that exists and is not blank wins; otherwise the fallback is returned, which
        /// every caller passes as the decimal text of the value.
        /// </summary>
        private static string FormatFromMap(Dictionary<uint, string> labels, uint value, string fallback)
        {
            string label;
            if (labels.TryGetValue(value, out label) && !string.IsNullOrWhiteSpace(label))
            {
                return label;
            }

            return fallback;
        }
    }

    internal static class NikonControlExtensions
    {
        /// <summary>
        /// A null device or an unsupported capability returns false without querying the type; any
        /// exception from the type query or from GetEnum is swallowed, and value is reset to null.
        /// </summary>
        public static bool TryGetEnumControl(this NikonDevice device, eNkMAIDCapability capability, out NikonEnum value)
        {
            value = null;
            if (device == null || !device.SupportsCapability(capability))
            {
                return false;
            }

            try
            {
                // Capabilities of any other type return false, so GetEnum is only called on
                // enum-typed capabilities.
                if (device.GetCapabilityType(capability) != eNkMAIDCapType.kNkMAIDCapType_Enum)
                {
                    return false;
                }

                value = device.GetEnum(capability);
                return value != null;
            }
            catch
            {
                value = null;
                return false;
            }
        }
    }
}
