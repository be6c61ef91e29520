/*
 * Checks the Nikon and Canon control catalogs directly, without starting a bridge process. Each
 * test looks a control up by key and asserts the text label that FormatValue or GetRawValueString
 * gives for raw camera values. The two helpers fail the test at lookup time, so a mistyped key can
 * never reach FormatValue with an empty spec.
 */
using CanonEdsdkBridge;
using NikonSdkBridge;
using Xunit;

namespace BridgeTests
{
    /// <summary>
    /// The rules that get_controls and set_control rest on: key lookup, raw values and labels.
    /// </summary>
    public class ControlCatalogTests
    {
        private static NikonControlSpec NikonSpec(string key)
        {
            NikonControlSpec spec;
            // The assertion makes a missing key fail here, rather than handing FormatValue a
            // default spec.
            Assert.True(NikonControlCatalog.TryGetControl(key, out spec));
            return spec;
        }

        private static string CanonLabel(string key, int value)
        {
            CanonControlSpec spec;
            Assert.True(CanonControlCatalog.TryGetControl(key, out spec));
            return CanonControlCatalog.FormatValue(spec, value);
        }

        [Fact]
        public void Control_keys_are_found_ignoring_case()
        {
            NikonControlSpec nikonSpec;
            CanonControlSpec canonSpec;
            // Lookup ignores case, and the spec returned carries the catalog's own lowercase key
            // rather than the spelling asked for.
            Assert.True(NikonControlCatalog.TryGetControl("ISO", out nikonSpec));
            Assert.Equal("iso", nikonSpec.Key);
            // A null key is reported as not found rather than raising an exception.
            Assert.False(NikonControlCatalog.TryGetControl(null, out nikonSpec));
            Assert.True(CanonControlCatalog.TryGetControl("EvfAfMode", out canonSpec));
            Assert.True(canonSpec.RequiresLiveView);
            Assert.False(CanonControlCatalog.TryGetControl("zoom", out canonSpec));
        }

        [Fact]
        public void Nikon_raw_values_are_normalised_to_text()
        {
            // A whole double such as 3.0 prints as "3", so raw values compare the same whether
            // they arrive as integers or doubles.
            Assert.Equal("3", NikonControlCatalog.GetRawValueString(3.0));
            Assert.Equal("-1", NikonControlCatalog.GetRawValueString(-1));
            Assert.Equal("1/125", NikonControlCatalog.GetRawValueString("1/125"));
            Assert.Equal(string.Empty, NikonControlCatalog.GetRawValueString(null));
        }

        [Fact]
        public void Nikon_labels_come_from_the_control_format()
        {
            Assert.Equal("M", NikonControlCatalog.FormatValue(NikonSpec("aemode"), 3U));
            // A code the format has no name for, such as 4 for aemode, falls back to its plain
            // number.
            Assert.Equal("4", NikonControlCatalog.FormatValue(NikonSpec("aemode"), 4U));
            Assert.Equal("Auto", NikonControlCatalog.FormatValue(NikonSpec("iso"), 0U));
            Assert.Equal("400", NikonControlCatalog.FormatValue(NikonSpec("iso"), 400U));
            // A fractional value does not survive into the label: 2.5 prints as "2".
            Assert.Equal("2", NikonControlCatalog.FormatValue(NikonSpec("drivemode"), 2.5));
            Assert.Equal("-1", NikonControlCatalog.FormatValue(NikonSpec("focusmode"), -1));
            Assert.Equal("1/125", NikonControlCatalog.FormatValue(NikonSpec("shutterspeed"), "1/125"));
        }

        [Fact]
        public void Canon_codes_are_labelled_and_unknown_codes_show_their_number()
        {
            Assert.Equal("100", CanonLabel("iso", 0x48));
            Assert.Equal("125", CanonLabel("iso", 0x4B));
            Assert.Equal("Auto", CanonLabel("iso", 0x00));
            Assert.Equal("5.6", CanonLabel("aperture", 0x30));
            Assert.Equal("7.1", CanonLabel("aperture", 0x35));
            // 0x34 has no aperture name, so the label is its decimal value, 52, not the hex
            // digits.
            Assert.Equal("52", CanonLabel("aperture", 0x34));
            Assert.Equal("1/125", CanonLabel("shutterspeed", 0x70));
            Assert.Equal("30\"", CanonLabel("shutterspeed", 0x10));
            Assert.Equal("Bulb", CanonLabel("shutterspeed", 0x0C));
            Assert.Equal("4", CanonLabel("shutterspeed", 0x04));
            Assert.Equal("255", CanonLabel("shutterspeed", 0xFF));
            Assert.Equal("Av", CanonLabel("aemode", 2));
            Assert.Equal("18", CanonLabel("aemode", 18));
        }

        [Fact]
        public void Canon_exposure_compensation_is_a_signed_count_of_eighths()
        {
            // The byte is read as signed: 0xFB is -5 eighths, shown as -2/3, and 0x0B is 11
            // eighths, 8 + 3, shown as +1 1/3.
            Assert.Equal("0", CanonLabel("exposurecompensation", 0x00));
            Assert.Equal("+1", CanonLabel("exposurecompensation", 0x08));
            Assert.Equal("+1 1/3", CanonLabel("exposurecompensation", 0x0B));
            Assert.Equal("-2/3", CanonLabel("exposurecompensation", 0xFB));
            // A negative int such as -3 gives the same label as its byte form 0xFD would.
            Assert.Equal("-1/3", CanonLabel("exposurecompensation", -3));
            Assert.Equal("-1/2", CanonLabel("exposurecompensation", 0xFC));
            // Codes outside the table, such as 0x01, or beyond one byte, such as 0x100, show their
            // number.
            Assert.Equal("1", CanonLabel("exposurecompensation", 0x01));
            Assert.Equal("256", CanonLabel("exposurecompensation", 0x100));
        }

        [Fact]
        public void Canon_image_quality_names_both_images()
        {
            // Going by these cases, the high 16 bits name the first image and the low 16 bits the
            // second, and 0xFF0F in the low half means there is no second image.
            Assert.Equal("L Fine", CanonLabel("imagequality", 0x0013FF0F));
            Assert.Equal("RAW + L Fine", CanonLabel("imagequality", 0x00640013));
            Assert.Equal("RAW", CanonLabel("imagequality", 0x0064FF0F));
            // If either half is not a known quality, the label is the whole value in decimal.
            Assert.Equal(0x0093FF0F.ToString(), CanonLabel("imagequality", 0x0093FF0F));
            Assert.Equal(0x00640093.ToString(), CanonLabel("imagequality", 0x00640093));
        }
    }
}
