/*
 * Runs NikonSdkBridge.exe as a child process and drives it through its request and reply protocol,
 * one job per test. OpenNikon gives each test a fresh process that is already opened on a new MD3
 * file, so state never carries over between tests. Call is used where the reply must succeed and
 * only its fields matter. Send is used where the test inspects the ok flag, the error text or the
 * exception-type code. Several tests check that a rejected request leaves earlier state unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BridgeTests
{
    /// <summary>
    /// The Nikon bridge's jobs, through NikonSdkBridge.exe and the stand-in camera.
    /// </summary>
    public class NikonBridgeTests
    {
        private static Bridge OpenNikon()
        {
            // open needs the md3Path argument; jobs such as get_controls fail with a missing-path
            // error until it has been given.
            var bridge = Bridge.StartNikon();
            bridge.Call("open", new { md3Path = Bridge.NewMd3File() });
            return bridge;
        }

        private static Dictionary<string, object> Control(Bridge bridge, string key)
        {
            // Control reads the full list again on every call, so it reflects the camera's current
            // state; Single fails if the key is absent or listed twice.
            var controls = Bridge.Items<Dictionary<string, object>>(bridge.Call("get_controls")["controls"]);
            return controls.Single(control => (string)control["key"] == key);
        }

        [Fact]
        public void Probe_and_open_report_the_camera()
        {
            using (var bridge = Bridge.StartNikon())
            {
                var md3Path = Bridge.NewMd3File();
                // expectedModel "d750" is lowercase, yet the reported model contains "D750", so
                // the model comparison does not depend on case.
                var probe = bridge.Call("probe", new { md3Path, expectedModel = "d750" });
                Assert.Equal("ready", probe["status"]);
                Assert.Contains("D750", (string)probe["model"]);
                // runtimeDir is the folder that holds the MD3 module.
                Assert.Equal(Path.GetDirectoryName(md3Path), probe["runtimeDir"]);

                Assert.Equal("open", bridge.Call("open", new { md3Path })["status"]);
            }
        }

        [Fact]
        public void Probe_fails_without_the_module_or_the_expected_camera()
        {
            using (var bridge = Bridge.StartNikon())
            {
                var missing = bridge.Send("probe", new { md3Path = Path.Combine(Bridge.NewFolder(), "none.md3") });
                Assert.False((bool)missing["ok"]);
                // The code field carries the name of the exception type, here for a module file
                // that does not exist.
                Assert.Equal("FileNotFoundException", missing["code"]);

                var otherModel = bridge.Send("probe", new { md3Path = Bridge.NewMd3File(), expectedModel = "Z9" });
                Assert.False((bool)otherModel["ok"]);
                Assert.Equal("No Nikon camera detected for the selected SDK module.", otherModel["error"]);
            }
        }

        [Fact]
        public void Live_view_frames_alternate_between_two_jpeg_files()
        {
            using (var bridge = OpenNikon())
            {
                Assert.True((bool)bridge.Call("start_live_view")["liveViewActive"]);
                var first = bridge.Call("get_live_view_frame");
                var second = bridge.Call("get_live_view_frame");

                // Frame ids are strings that count up from 1.
                Assert.Equal("1", first["frameId"]);
                Assert.Equal("2", second["frameId"]);
                // The first frame is written to frame-b.jpg and the second to frame-a.jpg, so
                // consecutive frames use different files.
                Assert.EndsWith("frame-b.jpg", (string)first["filePath"]);
                Assert.EndsWith("frame-a.jpg", (string)second["filePath"]);
                var bytes = File.ReadAllBytes((string)second["filePath"]);
                // Every JPEG begins with these two bytes, so this shows a real image was written,
                // not just a path.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));

                Assert.False((bool)bridge.Call("stop_live_view")["liveViewActive"]);
            }
        }

        [Fact]
        public void Get_controls_lists_every_control_with_labelled_options()
        {
            using (var bridge = OpenNikon())
            {
                var controls = Bridge.Items<Dictionary<string, object>>(bridge.Call("get_controls")["controls"]);

                // Controls come back in the exact order of Bridge.ControlKeys; aemode comes first
                // and a live-view control comes last.
                Assert.Equal(
                    Bridge.ControlKeys,
                    controls.Select(control => (string)control["key"]));
                var aeMode = controls[0];
                Assert.Equal("P", aeMode["currentLabel"]);
                // Option values are raw strings paired with labels, such as "3" and "M".
                Assert.Contains(Bridge.Items<Dictionary<string, object>>(aeMode["options"]), option => (string)option["value"] == "3" && (string)option["label"] == "M");
                Assert.True((bool)controls.Last()["requiresLiveView"]);
            }
        }

        [Fact]
        public void Set_control_matches_a_raw_value_or_a_label_and_reads_it_back()
        {
            using (var bridge = OpenNikon())
            {
                var iso = bridge.Call("set_control", new { key = "ISO", value = "800" });
                Assert.Equal("800", iso["currentValue"]);

                // The value is trimmed and matched against labels without regard to case, so " m "
                // resolves to the raw value "3".
                var aeMode = bridge.Call("set_control", new { key = "aemode", value = " m " });
                Assert.Equal("3", aeMode["currentValue"]);
                Assert.Equal("M", Control(bridge, "aemode")["currentLabel"]);

                var unknownKey = bridge.Send("set_control", new { key = "zoom", value = "1" });
                Assert.Equal("Unknown Nikon control: zoom", unknownKey["error"]);
                // 12345 matches neither a raw value nor a label, so it is rejected, and the next
                // check confirms that iso still reads 800.
                var unknownValue = bridge.Send("set_control", new { key = "iso", value = "12345" });
                Assert.Equal("Unsupported Nikon control value: 12345", unknownValue["error"]);
                Assert.Equal("800", Control(bridge, "iso")["currentValue"]);
            }
        }

        [Fact]
        public void Run_command_runs_autofocus_only()
        {
            using (var bridge = OpenNikon())
            {
                // "AutoFocus" is accepted as written; any other command key, such as zoom_5x, gets
                // an unknown-command error.
                Assert.Equal("ok", bridge.Call("run_command", new { commandKey = "AutoFocus" })["status"]);

                var other = bridge.Send("run_command", new { commandKey = "zoom_5x" });
                Assert.False((bool)other["ok"]);
                Assert.Equal("Unknown Nikon command: zoom_5x", other["error"]);
            }
        }

        [Fact]
        public void Capture_keeps_the_jpeg_and_refuses_raw_only()
        {
            using (var bridge = OpenNikon())
            {
                var outputDir = Bridge.NewFolder();
                var jpeg = (string)bridge.Call("capture", new { outputDir })["filePath"];
                // Files are named IMG_, then 8 and 9 digit groups, then a counter that rises by
                // one with each capture in the session: _1, then _2.
                Assert.Matches(@"^IMG_\d{8}_\d{9}_1\.jpg$", Path.GetFileName(jpeg));
                Assert.True(File.Exists(jpeg));

                // RAW + JPEG: the NEF arrives first, is saved as _1.nef and deleted.
                bridge.Call("set_control", new { key = "imagequality", value = "6" });
                var rawPlusJpeg = (string)bridge.Call("capture", new { outputDir })["filePath"];
                Assert.EndsWith("_2.jpg", rawPlusJpeg);
                // After a RAW + JPEG capture, only the JPEG remains in the output folder.
                Assert.Empty(Directory.GetFiles(outputDir, "*.nef"));

                bridge.Call("set_control", new { key = "imagequality", value = "3" });
                var rawOnly = bridge.Send("capture", new { outputDir });
                Assert.False((bool)rawOnly["ok"]);
                // The refused RAW-only capture adds no file, so the count stays at the two earlier
                // JPEGs.
                Assert.Equal(2, Directory.GetFiles(outputDir, "*.jpg").Length);
            }
        }

        [Fact]
        public void Bad_requests_get_an_error_reply_and_shutdown_ends_the_program()
        {
            using (var bridge = Bridge.StartNikon())
            {
                var malformed = bridge.SendLine("{not json");
                Assert.False((bool)malformed["ok"]);
                // Text that is not valid JSON still gets a reply, with the code ArgumentException,
                // and the process keeps serving requests.
                Assert.Equal("ArgumentException", malformed["code"]);

                Assert.Equal("Unknown command: focus", bridge.Send("focus")["error"]);
                var missing = bridge.Send("probe");
                Assert.Equal("Missing argument: md3Path", missing["error"]);
                // A missing argument is reported by name and carries the code
                // InvalidOperationException.
                Assert.Equal("InvalidOperationException", missing["code"]);
                Assert.Equal("Missing Nikon MD3 path.", bridge.Send("get_controls")["error"]);

                Assert.Equal("shutdown", bridge.Call("shutdown")["status"]);
                // shutdown replies first and then ends the process, which must exit within 10
                // seconds.
                Assert.True(bridge.ExitsWithin(10000));
            }
        }
    }
}
