using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BridgeTests
{
    /// <summary>
    /// The Canon bridge's jobs, through CanonEdsdkBridge.exe and the EDSDK stand-in; the test run needs an
    /// X display (xvfb-run), as the bridge pumps SDK events through WinForms.
    /// </summary>
    public class CanonBridgeTests
    {
        [Fact]
        public void Probe_and_open_report_the_camera()
        {
            using (var bridge = Bridge.StartCanon())
            {
                var probe = bridge.Call("probe");
                Assert.Equal("ready", probe["status"]);
                Assert.Equal("Canon EOS (simulated)", probe["productName"]);
                Assert.Equal("usb:simulated", probe["portName"]);
                Assert.Equal("open", bridge.Call("open")["status"]);
            }
        }

        [Fact]
        public void Live_view_frames_are_jpeg_files()
        {
            using (var bridge = Bridge.StartCanon())
            {
                Assert.Equal("live-view-started", bridge.Call("start_live_view")["status"]);
                var first = bridge.Call("get_live_view_frame");
                var second = bridge.Call("get_live_view_frame");

                // Frame ids count from 1 within each bridge process, so a second request gets 2.
                // Each frame goes to its own file, whose length must match the reply's bytes
                // field. The two bytes FF D8 are the JPEG start-of-image marker.
                Assert.Equal(1, first["frameId"]);
                Assert.Equal(2, second["frameId"]);
                Assert.Equal("image/jpeg", second["mime"]);
                var bytes = File.ReadAllBytes((string)second["filePath"]);
                Assert.Equal(second["bytes"], bytes.Length);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
                Assert.NotEqual(first["filePath"], second["filePath"]);

                Assert.Equal("live-view-stopped", bridge.Call("stop_live_view")["status"]);
            }
        }

        [Fact]
        public void Get_controls_lists_every_control_with_its_current_value_and_options()
        {
            using (var bridge = Bridge.StartCanon())
            {
                var controls = Bridge.Items<Dictionary<string, object>>(bridge.Call("get_controls")["controls"]);

                Assert.Equal(
                    Bridge.ControlKeys,
                    controls.Select(control => (string)control["key"]));
                // Index 4 is iso in the ControlKeys order. currentValue is the raw code as a
                // decimal string, currentRaw is the same code as a number, and currentLabel is its
                // readable form, so the code 72 shows as "100".
                var iso = controls[4];
                Assert.Equal("72", iso["currentValue"]);
                Assert.Equal(72, iso["currentRaw"]);
                Assert.Equal("100", iso["currentLabel"]);
                Assert.Contains(Bridge.Items<Dictionary<string, object>>(iso["options"]), option => (string)option["value"] == "0" && (string)option["label"] == "Auto");
                // The last control, evfafmode, is the one flagged as needing live view.
                Assert.True((bool)controls.Last()["requiresLiveView"]);
            }
        }

        [Fact]
        public void Set_control_takes_decimal_or_hex_values_and_reads_them_back()
        {
            using (var bridge = Bridge.StartCanon())
            {
                // Values are read as decimal unless they carry a 0x prefix, so "56" and "0x50" are
                // both accepted. Each reply gives the label of the value read back after setting
                // it.
                Assert.Equal("8", bridge.Call("set_control", new { key = "aperture", value = "56" })["currentLabel"]);
                Assert.Equal("200", bridge.Call("set_control", new { key = "iso", value = "0x50" })["currentLabel"]);
                Assert.Equal("Face detection", bridge.Call("set_control", new { key = "evfafmode", value = "2" })["currentLabel"]);

                Assert.Equal("Control value is required.", bridge.Send("set_control", new { key = "iso", value = " " })["error"]);
                Assert.Equal("Unknown Canon control: zoom", bridge.Send("set_control", new { key = "zoom", value = "1" })["error"]);
                var refused = bridge.Send("set_control", new { key = "aperture", value = "0x31" });
                Assert.Equal("CanonEdsdkException", refused["code"]);
                Assert.StartsWith("Cannot set Aperture (EDSDK error 0x", (string)refused["error"]);
            }
        }

        [Fact]
        public void Run_command_runs_each_focus_and_zoom_command()
        {
            using (var bridge = Bridge.StartCanon())
            {
                foreach (var commandKey in new[] { "evf_af", "focus_near_1", "focus_near_2", "focus_near_3", "focus_far_1", "focus_far_2", "focus_far_3", "zoom_fit", "zoom_5x", "zoom_10x" })
                {
                    Assert.Equal("ok", bridge.Call("run_command", new { commandKey })["status"]);
                }

                // Command keys are matched exactly, so a key outside the list is rejected with a
                // message naming it.
                Assert.Equal("Unknown Canon command: autofocus", bridge.Send("run_command", new { commandKey = "autofocus" })["error"]);
            }
        }

        [Fact]
        public void Capture_downloads_the_shot_and_deletes_the_raw_companion()
        {
            using (var bridge = Bridge.StartCanon())
            {
                Assert.Equal("capture-prepared", bridge.Call("prepare_capture")["status"]);
                var outputDir = Bridge.NewFolder();
                // With the default image quality the shot is a single JPEG, named IMG_0001.JPG
                // inside outputDir.
                var jpegOnly = bridge.Call("capture", new { outputDir });
                Assert.Equal(Path.Combine(outputDir, "IMG_0001.JPG"), jpegOnly["filePath"]);

                // This value switches the camera to RAW plus JPEG. The second shot is taken with
                // live view running, and file numbers continue from the first shot.
                bridge.Call("set_control", new { key = "imagequality", value = "0x00640013" });
                bridge.Call("start_live_view");
                var rawPlusJpeg = bridge.Call("capture", new { outputDir });
                var jpeg = Path.Combine(outputDir, "IMG_0002.JPG");
                Assert.Equal(jpeg, rawPlusJpeg["filePath"]);
                // allFilePaths lists the CR2 before the JPEG, while filePath names the JPEG.
                Assert.Equal(new[] { Path.Combine(outputDir, "IMG_0002.CR2"), jpeg }, Bridge.Items<string>(rawPlusJpeg["allFilePaths"]));
                // After the capture the folder holds only the two JPEGs, so the CR2 that was
                // downloaded has been deleted.
                Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0002.JPG" }, Directory.GetFiles(outputDir).Select(Path.GetFileName).OrderBy(name => name));

                // A missing outputDir and a blank one fail with different messages.
                Assert.Equal("Missing argument: outputDir", bridge.Send("capture")["error"]);
                Assert.Equal("Output directory is required.", bridge.Send("capture", new { outputDir = " " })["error"]);
            }
        }

        [Fact]
        public void Bad_requests_get_an_error_reply_and_shutdown_ends_the_program()
        {
            using (var bridge = Bridge.StartCanon())
            {
                // A line that is not JSON still gets a reply, with the code ArgumentException, and
                // the bridge keeps answering later requests.
                Assert.Equal("ArgumentException", bridge.SendLine("{not json")["code"]);
                var unknown = bridge.Send("focus");
                Assert.Equal("Unknown command: focus", unknown["error"]);
                Assert.Equal("InvalidOperationException", unknown["code"]);

                // Shutdown is sent while live view is running, and the process must still exit
                // within ten seconds.
                bridge.Call("start_live_view");
                Assert.Equal("shutdown", bridge.Call("shutdown")["status"]);
                Assert.True(bridge.ExitsWithin(10000));
            }
        }
    }
}
