/*
 * Maps request keys to EDSDK property ids and turns raw property codes into readable labels. The
 * static constructor fills a case-insensitive lookup from SupportedControls, and TryGetControl
 * searches it. FormatValue picks a decoder by the spec's PropertyId: a table lookup for enumerated
 * modes, third-stop arithmetic for ISO, Tv and Av, signed eighths for exposure compensation, and
 * bit fields for image quality. Each decoder returns null for a code it cannot name, and
 * FormatValue then falls back to the decimal number, so its result is never null. Only the static
 * constructor writes to any of the static collections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EDSDKLib;

namespace CanonEdsdkBridge
{
    /// <summary>
    /// Describes one exposed control: its request key, its display label, the EDSDK property behind it,
    /// and whether the camera must be in live view to read or set it.
    /// </summary>
    internal sealed class CanonControlSpec
    {
        public CanonControlSpec(string key, string label, uint propertyId, bool requiresLiveView)
        {
            Key = key;
            Label = label;
            PropertyId = propertyId;
            RequiresLiveView = requiresLiveView;
        }

        public string Key { get; private set; }
        public string Label { get; private set; }
        public uint PropertyId { get; private set; }
        public bool RequiresLiveView { get; private set; }
    }

    internal static class CanonControlCatalog
    {
        /// <summary>
        /// Keyed case-insensitively, so "ISO" and "iso" find the same spec; TryGetControl is its
        /// only reader.
        /// </summary>
        private static readonly Dictionary<string, CanonControlSpec> ControlMap =
            new Dictionary<string, CanonControlSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The same keys as the Nikon bridge's catalog, each on its EDSDK property.
        /// </summary>
        public static readonly IReadOnlyList<CanonControlSpec> SupportedControls = new List<CanonControlSpec>
        {
            new CanonControlSpec("aemode", "Exposure Mode", EDSDK.PropID_AEMode, false),
            new CanonControlSpec("imagequality", "Image Quality", EDSDK.PropID_ImageQuality, false),
            new CanonControlSpec("drivemode", "Drive Mode", EDSDK.PropID_DriveMode, false),
            new CanonControlSpec("meteringmode", "Metering Mode", EDSDK.PropID_MeteringMode, false),
            new CanonControlSpec("iso", "ISO", EDSDK.PropID_ISOSpeed, false),
            new CanonControlSpec("shutterspeed", "Shutter Speed", EDSDK.PropID_Tv, false),
            new CanonControlSpec("aperture", "Aperture", EDSDK.PropID_Av, false),
            new CanonControlSpec("exposurecompensation", "Exposure Compensation", EDSDK.PropID_ExposureCompensation, false),
            new CanonControlSpec("picturestyle", "Picture Style", EDSDK.PropID_PictureStyle, false),
            new CanonControlSpec("focusmode", "Focus Mode", EDSDK.PropID_AFMode, false),
            new CanonControlSpec("evfafmode", "Live View AF Mode", EDSDK.PropID_Evf_AFMode, true)
        };

        /// <summary>
        /// ISO, Tv and Av codes count exposure in eighths of a stop: a full stop is 8, and the thirds
        /// between two full stops sit at +3 and +5. These series list the nominal value of each third
        /// stop, starting at the code given beside them.
        /// </summary>
        private const int FirstIsoCode = 0x40;
        /// <summary>
        /// Code 0x40 is ISO 50, so 0x48 is 100, 0x4B is 125 and 0x4D is 160; the last entry,
        /// 102400, sits eleven full stops on at 0x98.
        /// </summary>
        private static readonly string[] IsoThirdStops =
        {
            "50", "64", "80", "100", "125", "160", "200", "250", "320", "400", "500", "640", "800", "1000", "1250",
            "1600", "2000", "2500", "3200", "4000", "5000", "6400", "8000", "10000", "12800", "16000", "20000",
            "25600", "32000", "40000", "51200", "64000", "80000", "102400"
        };

        private const int FirstTvCode = 0x10;
        /// <summary>
        /// Ordered from long to short exposures, with code 0x10 at 30 seconds: 0x70 is twelve full
        /// stops on, index 36, "1/125", and the series ends with "1/8000" at code 0xA0.
        /// </summary>
        private static readonly string[] TvThirdStops =
        {
            "30\"", "25\"", "20\"", "15\"", "13\"", "10\"", "8\"", "6\"", "5\"", "4\"", "3.2\"", "2.5\"", "2\"",
            "1.6\"", "1.3\"", "1\"", "0.8\"", "0.6\"", "0.5\"", "0.4\"", "0.3\"", "1/4", "1/5", "1/6", "1/8", "1/10",
            "1/13", "1/15", "1/20", "1/25", "1/30", "1/40", "1/50", "1/60", "1/80", "1/100", "1/125", "1/160",
            "1/200", "1/250", "1/320", "1/400", "1/500", "1/640", "1/800", "1/1000", "1/1250", "1/1600", "1/2000",
            "1/2500", "1/3200", "1/4000", "1/5000", "1/6400", "1/8000"
        };

        private const int FirstAvCode = 0x08;
        /// <summary>
        /// Code 0x20 is three full stops on, index 9, "2.8"; the last entry, "91", is at 0x70.
        /// </summary>
        private static readonly string[] AvThirdStops =
        {
            "1", "1.1", "1.2", "1.4", "1.6", "1.8", "2", "2.2", "2.5", "2.8", "3.2", "3.5", "4", "4.5", "5", "5.6",
            "6.3", "7.1", "8", "9", "10", "11", "13", "14", "16", "18", "20", "22", "25", "29", "32", "36", "40",
            "45", "51", "57", "64", "72", "81", "91"
        };

        /// <summary>
        /// FormatValue tests both codes before the series lookup. They lie below the first code of
        /// their series, so FromThirdStops alone would give null and the value would show as "0" or
        /// "12".
        /// </summary>
        private const int AutoIsoCode = 0x00;
        private const int BulbTvCode = 0x0C;

        /// <summary>
        /// Codes 18, 20, 21 and any above 22 have no entry and show as their decimal number.
        /// </summary>
        private static readonly Dictionary<int, string> AeModeLabels = new Dictionary<int, string>
        {
            { 0, "P" }, { 1, "Tv" }, { 2, "Av" }, { 3, "M" }, { 4, "Bulb" }, { 5, "A-DEP" }, { 6, "DEP" },
            { 7, "C1" }, { 8, "Lock" }, { 9, "Auto" }, { 10, "Night Portrait" }, { 11, "Sports" },
            { 12, "Portrait" }, { 13, "Landscape" }, { 14, "Close-up" }, { 15, "Flash Off" }, { 16, "C2" },
            { 17, "C3" }, { 19, "Creative Auto" }, { 22, "Scene Intelligent Auto" }
        };

        private static readonly Dictionary<int, string> MeteringModeLabels = new Dictionary<int, string>
        {
            { 1, "Spot" }, { 3, "Evaluative" }, { 4, "Partial" }, { 5, "Center-weighted" }
        };

        private static readonly Dictionary<int, string> AfModeLabels = new Dictionary<int, string>
        {
            { 0, "One-Shot" }, { 1, "AI Servo" }, { 2, "AI Focus" }, { 3, "Manual" }
        };

        /// <summary>
        /// Keys are written in hex, but an unlisted code shows in decimal: 0x12 would show as "18".
        /// </summary>
        private static readonly Dictionary<int, string> DriveModeLabels = new Dictionary<int, string>
        {
            { 0x00, "Single" }, { 0x01, "Continuous" }, { 0x02, "Video" }, { 0x04, "High-speed continuous" },
            { 0x05, "Low-speed continuous" }, { 0x06, "Silent single" }, { 0x07, "Self-timer continuous" },
            { 0x10, "Self-timer 10s" }, { 0x11, "Self-timer 2s" }
        };

        private static readonly Dictionary<int, string> PictureStyleLabels = new Dictionary<int, string>
        {
            { 0x81, "Standard" }, { 0x82, "Portrait" }, { 0x83, "Landscape" }, { 0x84, "Neutral" },
            { 0x85, "Faithful" }, { 0x86, "Monochrome" }, { 0x87, "Auto" }, { 0x88, "Fine Detail" },
            { 0x21, "User 1" }, { 0x22, "User 2" }, { 0x23, "User 3" }
        };

        private static readonly Dictionary<int, string> EvfAfModeLabels = new Dictionary<int, string>
        {
            { 0, "Quick" }, { 1, "Live" }, { 2, "Face detection" }, { 3, "Multi-point" }, { 4, "Zone" }
        };

        /// <summary>
        /// Image quality codes hold two images, primary and secondary, each as size (8 bits), type
        /// (4 bits) and compression (4 bits): 0x00640013 is RAW + L Fine, 0x0013FF0F is L Fine alone.
        /// </summary>
        private static readonly Dictionary<int, string> ImageSizeLabels = new Dictionary<int, string>
        {
            { 0, "L" }, { 1, "M" }, { 2, "S" }, { 5, "M1" }, { 6, "M2" }, { 14, "S1" }, { 15, "S2" }, { 16, "S3" }
        };

        private static readonly Dictionary<int, string> CompressionLabels = new Dictionary<int, string>
        {
            { 2, "Normal" }, { 3, "Fine" }, { 5, "SuperFine" }
        };

        private const int JpegImageType = 1;
        /// <summary>
        /// Only type 1 counts as JPEG. Types 2, 4 and 6 are named RAW whatever their size and
        /// compression nibbles, and any other type leaves the part unnamed. A secondary size byte
        /// of 0xFF means the code holds a single image.
        /// </summary>
        private static readonly HashSet<int> RawImageTypes = new HashSet<int> { 2, 4, 6 };
        private const int NoSecondaryImageSize = 0xFF;

        static CanonControlCatalog()
        {
            foreach (var spec in SupportedControls)
            {
                // The indexer, unlike Add, lets a repeated key replace the earlier spec instead of
                // throwing during type initialization.
                ControlMap[spec.Key] = spec;
            }
        }

        public static bool TryGetControl(string key, out CanonControlSpec spec)
        {
            // A null key is searched as the empty string, which no spec uses, so the method
            // returns false rather than throwing.
            return ControlMap.TryGetValue(key ?? string.Empty, out spec);
        }

        /// <summary>
        /// Produces a readable label; an unknown code shows as its decimal number.
        /// </summary>
        public static string FormatValue(CanonControlSpec spec, int value)
        {
            string label;
            // The decoder is chosen by PropertyId, not by Key; a spec whose property has no case
            // here gets a null label and so shows its decimal number.
            switch (spec.PropertyId)
            {
                case EDSDK.PropID_AEMode:
                    label = FromMap(AeModeLabels, value);
                    break;
                case EDSDK.PropID_ImageQuality:
                    label = FormatImageQuality(value);
                    break;
                case EDSDK.PropID_DriveMode:
                    label = FromMap(DriveModeLabels, value);
                    break;
                case EDSDK.PropID_MeteringMode:
                    label = FromMap(MeteringModeLabels, value);
                    break;
                case EDSDK.PropID_ISOSpeed:
                    label = value == AutoIsoCode ? "Auto" : FromThirdStops(IsoThirdStops, FirstIsoCode, value);
                    break;
                case EDSDK.PropID_Tv:
                    label = value == BulbTvCode ? "Bulb" : FromThirdStops(TvThirdStops, FirstTvCode, value);
                    break;
                case EDSDK.PropID_Av:
                    label = FromThirdStops(AvThirdStops, FirstAvCode, value);
                    break;
                case EDSDK.PropID_ExposureCompensation:
                    label = FormatExposureCompensation(value);
                    break;
                case EDSDK.PropID_PictureStyle:
                    label = FromMap(PictureStyleLabels, value);
                    break;
                case EDSDK.PropID_AFMode:
                    label = FromMap(AfModeLabels, value);
                    break;
                case EDSDK.PropID_Evf_AFMode:
                    label = FromMap(EvfAfModeLabels, value);
                    break;
                default:
                    label = null;
                    break;
            }

            // Metering code 2, for example, has no label and shows as "2".
            return label ?? value.ToString(CultureInfo.InvariantCulture);
        }

        private static string FromMap(Dictionary<int, string> labels, int value)
        {
            string label;
            return labels.TryGetValue(value, out label) ? label : null;
        }

        /// <summary>
        /// Example: with the Av series from 0x08, code 0x30 is five full stops on (index 15, "5.6") and
        /// 0x33 one third beyond it ("6.3"). Half-stop codes (+4) and codes off the series give null.
        /// </summary>
        private static string FromThirdStops(string[] series, int firstCode, int value)
        {
            var offset = value - firstCode;
            if (offset < 0)
            {
                return null;
            }

            // Only remainders 0, 3 and 5 of the offset in eighths name a series entry; remainder 4
            // and every other remainder give -1.
            var third = offset % 8 == 0 ? 0 : offset % 8 == 3 ? 1 : offset % 8 == 5 ? 2 : -1;
            // Tv 0x6D: the offset is 93, and 93 / 8 gives 11 full stops with remainder 5, so third
            // is 2 and index is 11 * 3 + 2 = 35, "1/100".
            var index = (offset / 8) * 3 + third;
            // Codes past the end of the list also give null: Av 0x78 has offset 112 and index 42,
            // beyond the 40 entries.
            return third < 0 || index >= series.Length ? null : series[index];
        }

        /// <summary>
        /// The code is a signed byte in eighths of a stop: 0x0B is "+1 1/3", 0xFB is "-2/3", 0 is "0".
        /// </summary>
        private static string FormatExposureCompensation(int value)
        {
            // Accepts the code either as a signed byte (-128 to -1) or as an unsigned one (0 to
            // 255); anything else cannot be a byte code.
            if (value < sbyte.MinValue || value > byte.MaxValue)
            {
                return null;
            }

            // The unchecked cast reads 251 (0xFB) as -5, while a value that is already negative
            // passes through unchanged.
            var eighths = (int)unchecked((sbyte)value);
            var magnitude = Math.Abs(eighths);
            var whole = magnitude / 8;
            // Half stops are named here, unlike in FromThirdStops: 0xF4 is -12, magnitude 12,
            // which is one whole stop with remainder 4 and gives "-1 1/2".
            var fraction = magnitude % 8 == 0 ? string.Empty : magnitude % 8 == 3 ? "1/3" : magnitude % 8 == 4 ? "1/2" : magnitude % 8 == 5 ? "2/3" : null;
            if (fraction == null)
            {
                return null;
            }

            // Zero passes the fraction test with an empty fraction and is returned without a sign.
            if (eighths == 0)
            {
                return "0";
            }

            // 0x08 has whole 1 and an empty fraction, so it reads "+1".
            var amount = whole == 0 ? fraction : fraction.Length == 0 ? whole.ToString(CultureInfo.InvariantCulture) : whole + " " + fraction;
            return (eighths < 0 ? "-" : "+") + amount;
        }

        private static string FormatImageQuality(int value)
        {
            // A primary size of 0x80 or more makes value negative, and the shift then fills with
            // ones, which the masks strip off. For 0x00640013 the primary part is size 0, type 6
            // and compression 4, and is named "RAW".
            var primary = FormatImagePart((value >> 24) & 0xFF, (value >> 20) & 0xF, (value >> 16) & 0xF);
            var secondarySize = (value >> 8) & 0xFF;
            if (secondarySize == NoSecondaryImageSize)
            {
                return primary;
            }

            var secondary = FormatImagePart(secondarySize, (value >> 4) & 0xF, value & 0xF);
            // If either part cannot be named, the whole code gives null and FormatValue shows it
            // as a number.
            return primary == null || secondary == null ? null : primary + " + " + secondary;
        }

        private static string FormatImagePart(int size, int type, int compression)
        {
            // This test comes first, so a RAW part is named whatever its size and compression bits
            // hold.
            if (RawImageTypes.Contains(type))
            {
                return "RAW";
            }

            string sizeLabel;
            string compressionLabel;
            if (type != JpegImageType || !ImageSizeLabels.TryGetValue(size, out sizeLabel) || !CompressionLabels.TryGetValue(compression, out compressionLabel))
            {
                return null;
            }

            return sizeLabel + " " + compressionLabel;
        }
    }
}
