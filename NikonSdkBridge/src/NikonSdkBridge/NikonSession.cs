/*
 * Runs one Nikon camera session behind request-style methods that each return a dictionary. Every
 * public method takes the sync lock, and most first call EnsureSessionOpen. It reuses the open
 * manager and device when the MD3 path, runtime directory and model all match, and otherwise shuts
 * down and reconnects. Live view is switched on lazily by the commands that need it and tracked in
 * liveViewActive. Capture switches it off, collects ImageReady and CaptureComplete events, writes
 * the files and returns the JPEG. A removed camera clears the session so the next command
 * reconnects, and Dispose tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using Nikon;

namespace NikonSdkBridge
{
    /// <summary>
    /// Shape of one bridge request: a caller-chosen id, a command name and its named arguments.
    /// </summary>
    internal sealed class BridgeRequest
    {
        public string id { get; set; }
        public string command { get; set; }
        public Dictionary<string, object> args { get; set; }
    }

    /// <summary>
    /// Shape of one bridge reply: the request id, an ok flag, and either a result object or an
    /// error message with a code.
    /// </summary>
    internal sealed class BridgeResponse
    {
        public string id { get; set; }
        public bool ok { get; set; }
        public object result { get; set; }
        public string error { get; set; }
        public string code { get; set; }
    }

    /// <summary>
    /// Copy of one ImageReady payload, kept so Capture can write it after the event handlers have
    /// been removed.
    /// </summary>
    internal sealed class CapturedImage
    {
        public NikonImageType Type { get; set; }
        public byte[] Buffer { get; set; }
        public int Number { get; set; }
        public bool IsFragmentOfRawPlusJpeg { get; set; }
    }

    /// <summary>
    /// Every public method takes the sync lock, so two commands never run at once against the
    /// shared manager, device and flags.
    /// </summary>
    internal sealed class NikonSession : IDisposable
    {
        /// <summary>
        /// Windows call that sets the DLL search directory; EnsureSessionOpen points it at the
        /// runtime directory before the SDK module is loaded.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        private readonly object sync = new object();
        private readonly string liveViewFrameDir;
        private readonly string[] liveViewFramePaths;
        /// <summary>
        /// manager and device are null whenever no session is open; ShutdownInternal clears both.
        /// </summary>
        private NikonManager manager;
        private NikonDevice device;
        /// <summary>
        /// Set by HandleDeviceAdded so the attach loop in EnsureSessionOpen can wake before its 200
        /// ms wait runs out.
        /// </summary>
        private AutoResetEvent deviceReadyEvent;
        /// <summary>
        /// Normalized values of the open session. ShutdownInternal resets them to empty, so a later
        /// command that passes these fields fails the MD3 path check until Open or Probe runs
        /// again.
        /// </summary>
        private string sessionMd3Path = string.Empty;
        private string sessionRuntimeDir = string.Empty;
        private string expectedModel = string.Empty;
        private string activeModel = string.Empty;
        /// <summary>
        /// sessionOpen becomes true only after a device is attached; liveViewActive becomes true
        /// only after LiveViewEnabled was set without error.
        /// </summary>
        private bool sessionOpen;
        private bool liveViewActive;
        private bool disposed;
        /// <summary>
        /// Incremented once per returned live-view frame; its parity picks which of the two frame
        /// files is written.
        /// </summary>
        private int liveViewFrameSequence;

        public NikonSession()
        {
            // Each instance gets its own GUID-named temporary folder, so separate sessions never
            // share frame files.
            liveViewFrameDir = Path.Combine(Path.GetTempPath(), "photobooth-pro", "nikon-sdk-liveview", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(liveViewFrameDir);
            // Two alternating frame paths, so the file named in one response is not overwritten by
            // the very next frame.
            liveViewFramePaths = new[]
            {
                Path.Combine(liveViewFrameDir, "frame-a.jpg"),
                Path.Combine(liveViewFrameDir, "frame-b.jpg")
            };
        }

        /// <summary>
        /// Probe and Open do the same work and differ only in the status text they report.
        /// </summary>
        public IDictionary<string, object> Probe(string md3Path, string runtimeDir, string requestedModel)
        {
            lock (sync)
            {
                EnsureSessionOpen(md3Path, runtimeDir, requestedModel);
                return BuildCameraInfo("ready");
            }
        }

        public IDictionary<string, object> Open(string md3Path, string runtimeDir, string requestedModel)
        {
            lock (sync)
            {
                EnsureSessionOpen(md3Path, runtimeDir, requestedModel);
                return BuildCameraInfo("open");
            }
        }

        public IDictionary<string, object> StartLiveView()
        {
            lock (sync)
            {
                // Passes the stored session values back in, so an unchanged open session is
                // reused. After a removal the call reconnects with those values, because the
                // arguments keep them even after ShutdownInternal clears the fields.
                EnsureSessionOpen(sessionMd3Path, sessionRuntimeDir, expectedModel);
                StartLiveViewInternal();
                return BuildCameraInfo("live-view-active");
            }
        }

        public IDictionary<string, object> StopLiveView()
        {
            lock (sync)
            {
                // No EnsureSessionOpen here: stopping with no open session just clears the flag.
                StopLiveViewInternal();
                return BuildCameraInfo("live-view-stopped");
            }
        }

        public IDictionary<string, object> GetControls()
        {
            lock (sync)
            {
                EnsureSessionOpen(sessionMd3Path, sessionRuntimeDir, expectedModel);
                var controls = new List<IDictionary<string, object>>();
                // Controls the camera cannot resolve, or does not expose as a non-empty enum, come
                // back null and are left out of the list.
                foreach (var spec in NikonControlCatalog.SupportedControls)
                {
                    var payload = TryBuildControlPayload(spec);
                    if (payload != null)
                    {
                        controls.Add(payload);
                    }
                }

                return new Dictionary<string, object>
                {
                    { "controls", controls },
                    { "camera", BuildCameraInfo("controls") }
                };
            }
        }

        public IDictionary<string, object> SetControl(string key, string value)
        {
            lock (sync)
            {
                EnsureSessionOpen(sessionMd3Path, sessionRuntimeDir, expectedModel);

                NikonControlSpec spec;
                // Checks run in order before anything is written: known key, capability resolved
                // for this device, then readable as an enum. Each failure throws without touching
                // the camera.
                if (!NikonControlCatalog.TryGetControl(key, out spec))
                {
                    throw new InvalidOperationException("Unknown Nikon control: " + key);
                }

                eNkMAIDCapability capability;
                if (!NikonControlCatalog.TryResolveCapability(device, spec, out capability))
                {
                    throw new InvalidOperationException("Nikon control is not supported by the connected camera: " + key);
                }

                NikonEnum enumValue;
                if (!device.TryGetEnumControl(capability, out enumValue))
                {
                    throw new InvalidOperationException("Nikon control is not exposed as preset enum by the camera: " + key);
                }

                // Controls marked RequiresLiveView are only written with live view on;
                // StartLiveViewInternal returns at once if it already is.
                if (spec.RequiresLiveView)
                {
                    StartLiveViewInternal();
                }

                // Throws for a value that matches neither an option's raw value nor its label,
                // before SetEnum is called; the index is the option's position in the enum read
                // above.
                var optionIndex = FindEnumOptionIndex(spec, enumValue, value);
                enumValue.Index = optionIndex;
                device.SetEnum(capability, enumValue);
                // 120 ms pause before the value is read back into the returned payload.
                Thread.Sleep(120);

                var payload = TryBuildControlPayload(spec);
                if (payload == null)
                {
                    throw new InvalidOperationException("Nikon control was set, but could not be read back: " + key);
                }

                return payload;
            }
        }

        public IDictionary<string, object> RunCommand(string commandKey)
        {
            lock (sync)
            {
                EnsureSessionOpen(sessionMd3Path, sessionRuntimeDir, expectedModel);

                // Only "autofocus" is recognized, compared after trimming and lower-casing, so "
                // AutoFocus " passes. Live view is started first, and a camera without the
                // AutoFocus capability throws.
                if ((commandKey ?? string.Empty).Trim().ToLowerInvariant() == "autofocus")
                {
                    StartLiveViewInternal();
                    if (!device.SupportsCapability(eNkMAIDCapability.kNkMAIDCapability_AutoFocus))
                    {
                        throw new InvalidOperationException("Nikon autofocus command is not supported by this camera.");
                    }

                    device.Start(eNkMAIDCapability.kNkMAIDCapability_AutoFocus);
                    // 150 ms pause after starting autofocus before the command reports ok.
                    Thread.Sleep(150);
                }
                else
                {
                    throw new InvalidOperationException("Unknown Nikon command: " + commandKey);
                }

                return new Dictionary<string, object>
                {
                    { "commandKey", commandKey },
                    { "status", "ok" }
                };
            }
        }

        public IDictionary<string, object> GetLiveViewFrame()
        {
            lock (sync)
            {
                EnsureSessionOpen(sessionMd3Path, sessionRuntimeDir, expectedModel);
                StartLiveViewInternal();

                // A missing or empty JPEG buffer throws instead of writing a zero-length frame.
                var liveView = device.GetLiveViewImage();
                if (liveView == null || liveView.JpegBuffer == null || liveView.JpegBuffer.Length == 0)
                {
                    throw new InvalidOperationException("Nikon SDK nu a returnat niciun frame de live view.");
                }

                // Worked example: the first frame sets the counter to 1 and writes frame-b.jpg (1
                // % 2 = 1); the second writes frame-a.jpg; the third writes frame-b.jpg again. The
                // same counter is returned as frameId.
                liveViewFrameSequence++;
                var filePath = liveViewFramePaths[liveViewFrameSequence % liveViewFramePaths.Length];
                File.WriteAllBytes(filePath, liveView.JpegBuffer);

                return new Dictionary<string, object>
                {
                    { "filePath", filePath },
                    { "frameId", liveViewFrameSequence.ToString(CultureInfo.InvariantCulture) },
                    { "camera", BuildCameraInfo("frame") }
                };
            }
        }

        public IDictionary<string, object> Capture(string outputDir)
        {
            lock (sync)
            {
                EnsureSessionOpen(sessionMd3Path, sessionRuntimeDir, expectedModel);
                if (string.IsNullOrWhiteSpace(outputDir))
                {
                    throw new InvalidOperationException("Missing outputDir for Nikon capture.");
                }
                // Creates the output folder if needed; an existing folder is fine.
                Directory.CreateDirectory(outputDir);

                // Live view is switched off before shooting, with a 180 ms pause, and is not
                // turned back on; a later command that needs it starts it again.
                if (liveViewActive)
                {
                    StopLiveViewInternal();
                    Thread.Sleep(180);
                }

                // Runs before each shot, turning ForceAutoFocus off only when the camera supports
                // it and currently has it on.
                TryDisableForcedAutoFocus();

                // captureSync guards the image list and timestamp shared between the ImageReady
                // handler and the polling loop below.
                var captureSync = new object();
                var capturedImages = new List<CapturedImage>();
                var lastImageAtUtc = DateTime.MinValue;

                var captureStartedAtUtc = DateTime.UtcNow;
                var captureCompleted = false;
                // Each delivered image is stored with its buffer cloned and its arrival time
                // recorded; the polling loop uses that time to tell when deliveries have stopped.
                ImageReadyDelegate imageReadyHandler = (NikonDevice sender, NikonImage image) =>
                {
                    lock (captureSync)
                    {
                        capturedImages.Add(new CapturedImage
                        {
                            Type = image.Type,
                            Buffer = image.Buffer != null ? (byte[])image.Buffer.Clone() : null,
                            Number = image.Number,
                            IsFragmentOfRawPlusJpeg = image.IsFragmentOfRawPlusJpeg
                        });
                        lastImageAtUtc = DateTime.UtcNow;
                    }
                };
                // Only sets a flag; the loop below still waits for images after it is seen.
                CaptureCompleteDelegate captureCompleteHandler = (NikonDevice sender, int data) =>
                {
                    captureCompleted = true;
                };
                // Handlers are attached before Capture is called and removed in the finally block,
                // so they are detached after an exception or timeout as well.
                device.ImageReady += imageReadyHandler;
                device.CaptureComplete += captureCompleteHandler;

                List<CapturedImage> imageSnapshot;

                try
                {
                    device.Capture();

                    // Polls every 120 ms for up to 45 s. With CaptureComplete seen and the last
                    // image 600 ms old or more, the loop ends; with CaptureComplete but no image
                    // yet, it keeps waiting. Without CaptureComplete, images quiet for 1200 ms end
                    // it with a log line.
                    var deadline = DateTime.UtcNow.AddSeconds(45);
                    while (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(120);

                        bool hasImages;
                        TimeSpan quietFor;
                        lock (captureSync)
                        {
                            hasImages = capturedImages.Count > 0;
                            quietFor = hasImages ? DateTime.UtcNow - lastImageAtUtc : TimeSpan.Zero;
                        }

                        if (captureCompleted)
                        {
                            if (hasImages && quietFor >= TimeSpan.FromMilliseconds(600))
                            {
                                break;
                            }

                            continue;
                        }

                        if (hasImages && quietFor >= TimeSpan.FromMilliseconds(1200))
                        {
                            Console.Error.WriteLine("[NikonSdkBridge] CaptureComplete was not received; proceeding with ImageReady payloads.");
                            break;
                        }

                        if (!hasImages && DateTime.UtcNow - captureStartedAtUtc >= TimeSpan.FromSeconds(60))
                        {
                            throw new InvalidOperationException("Timeout: Nikon SDK capture did not complete.");
                        }
                    }

                    // When the 45 s run out with neither CaptureComplete nor any image, this
                    // throws the timeout; CaptureComplete with no image falls through to the
                    // empty-snapshot check below.
                    lock (captureSync)
                    {
                        if (!captureCompleted && capturedImages.Count == 0)
                        {
                            throw new InvalidOperationException("Timeout: Nikon SDK capture did not complete.");
                        }
                    }
                }
                finally
                {
                    device.ImageReady -= imageReadyHandler;
                    device.CaptureComplete -= captureCompleteHandler;
                }

                lock (captureSync)
                {
                    // Snapshot taken under the lock, so the writing loop works on a fixed list.
                    imageSnapshot = capturedImages.ToList();
                }

                if (!imageSnapshot.Any())
                {
                    throw new InvalidOperationException("Nikon SDK capture completed, dar camera nu a livrat niciun fisier.");
                }

                // One local-time stamp for every file of this shot, plus a per-file index: a JPEG
                // followed by a raw image become IMG_<stamp>_1.jpg and IMG_<stamp>_2.nef. Empty
                // buffers are skipped without using up an index.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture);
                var savedFiles = new List<string>();
                string jpegPreferredPath = null;
                var imageIndex = 1;

                foreach (var image in imageSnapshot)
                {
                    if (image.Buffer == null || image.Buffer.Length == 0)
                    {
                        continue;
                    }

                    // Any type other than Jpeg is saved with the .nef extension.
                    var extension = image.Type == NikonImageType.Jpeg ? ".jpg" : ".nef";
                    var fileName = string.Format(CultureInfo.InvariantCulture, "IMG_{0}_{1}{2}", stamp, imageIndex, extension);
                    var filePath = EnsureUniquePath(outputDir, fileName);
                    File.WriteAllBytes(filePath, image.Buffer);
                    savedFiles.Add(filePath);

                    // The first JPEG in delivery order is the one returned.
                    if (jpegPreferredPath == null && image.Type == NikonImageType.Jpeg)
                    {
                        jpegPreferredPath = filePath;
                    }

                    imageIndex++;
                }

                // A shot with no JPEG throws after its non-JPEG files have already been written to
                // outputDir.
                if (string.IsNullOrEmpty(jpegPreferredPath))
                {
                    throw new InvalidOperationException("Nikon SDK a livrat doar fisiere non-preview. Configureaza camera pe JPEG pentru photobooth.");
                }

                // Deletes every saved file that is neither the returned JPEG nor a .jpg, so .nef
                // files are removed while any extra JPEGs stay on disk.
                foreach (var savedFile in savedFiles)
                {
                    if (!string.Equals(savedFile, jpegPreferredPath, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(Path.GetExtension(savedFile), ".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        TryDeleteFile(savedFile);
                    }
                }

                // filePath and previewFilePath both name the same JPEG.
                return new Dictionary<string, object>
                {
                    { "filePath", jpegPreferredPath },
                    { "previewFilePath", jpegPreferredPath },
                    { "camera", BuildCameraInfo("capture") }
                };
            }
        }

        public IDictionary<string, object> Shutdown()
        {
            lock (sync)
            {
                // Unlike Dispose, this leaves the object usable: a later Open or Probe with a path
                // starts a new session.
                ShutdownInternal();
                return new Dictionary<string, object>
                {
                    { "status", "shutdown" }
                };
            }
        }

        private void EnsureSessionOpen(string md3Path, string runtimeDir, string requestedModel)
        {
            // After Dispose, every command that opens a session throws ObjectDisposedException.
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(md3Path))
            {
                throw new InvalidOperationException("Missing Nikon MD3 path.");
            }

            // Paths are made absolute before the comparison, so relative and absolute spellings of
            // the same file reuse the session. A blank runtimeDir falls back to the MD3 file's own
            // folder.
            var normalizedMd3Path = Path.GetFullPath(md3Path);
            var normalizedRuntimeDir = !string.IsNullOrWhiteSpace(runtimeDir)
                ? Path.GetFullPath(runtimeDir)
                : (Path.GetDirectoryName(normalizedMd3Path) ?? string.Empty);
            // Trimmed and upper-cased; an empty model matches any camera.
            var normalizedModel = NormalizeModelName(requestedModel);

            // Reuse only when all three normalized values match ignoring case and a device is
            // still attached; a removed camera leaves device null and forces a reconnect.
            if (sessionOpen &&
                string.Equals(sessionMd3Path, normalizedMd3Path, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(sessionRuntimeDir, normalizedRuntimeDir, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(expectedModel, normalizedModel, StringComparison.OrdinalIgnoreCase) &&
                device != null)
            {
                return;
            }

            // Any earlier session is torn down before the new values are checked, so a bad path
            // leaves nothing open.
            ShutdownInternal();

            if (!File.Exists(normalizedMd3Path))
            {
                throw new FileNotFoundException("Nikon MD3 file was not found.", normalizedMd3Path);
            }

            if (string.IsNullOrWhiteSpace(normalizedRuntimeDir) || !Directory.Exists(normalizedRuntimeDir))
            {
                throw new DirectoryNotFoundException("Nikon runtime directory was not found: " + normalizedRuntimeDir);
            }

            // Stored before the manager is created, so BuildCameraInfo reports them even if no
            // camera is found below.
            sessionMd3Path = normalizedMd3Path;
            sessionRuntimeDir = normalizedRuntimeDir;
            expectedModel = normalizedModel;
            deviceReadyEvent = new AutoResetEvent(false);

            // Both the current directory and the DLL search directory point at the runtime
            // directory before the manager is constructed with only the module's file name.
            Environment.CurrentDirectory = sessionRuntimeDir;
            SetDllDirectory(sessionRuntimeDir);

            var moduleName = Path.GetFileName(sessionMd3Path);
            manager = new NikonManager(moduleName);
            // Subscribed right after construction; a matching added device sets device and signals
            // deviceReadyEvent.
            manager.DeviceAdded += HandleDeviceAdded;
            manager.DeviceRemoved += HandleDeviceRemoved;

            // 500 ms pause before the first scan of the device list.
            Thread.Sleep(500);

            // Scans the manager's devices for up to 15 s. Between scans it waits up to 200 ms on
            // deviceReadyEvent, which HandleDeviceAdded sets early when a matching camera arrives.
            var deadlineUtc = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadlineUtc)
            {
                if (TryAttachMatchingDevice())
                {
                    break;
                }

                deviceReadyEvent.WaitOne(200);
            }

            // device may have been set either by a scan or by HandleDeviceAdded.
            if (device == null)
            {
                throw new InvalidOperationException("No Nikon camera detected for the selected SDK module.");
            }

            // activeModel keeps the name as the device reports it, while expectedModel stays
            // normalized.
            activeModel = device.Name ?? string.Empty;
            sessionOpen = true;
            liveViewActive = false;
            // Turns ForceAutoFocus off once at open if it is on; failures are only logged.
            TryDisableForcedAutoFocus();
        }

        /// <summary>
        /// Ignores null devices and cameras whose name does not match the expected model; a match
        /// becomes the session device and wakes the attach loop.
        /// </summary>
        private void HandleDeviceAdded(NikonManager sender, NikonDevice addedDevice)
        {
            if (addedDevice == null)
            {
                return;
            }

            if (!MatchesExpectedModel(addedDevice.Name))
            {
                return;
            }

            device = addedDevice;
            activeModel = addedDevice.Name ?? string.Empty;
            if (deviceReadyEvent != null)
            {
                deviceReadyEvent.Set();
            }
        }

        /// <summary>
        /// Only the attached camera's removal counts. Clearing sessionOpen makes the next command
        /// reconnect through EnsureSessionOpen. It takes the sync lock, so a running command keeps
        /// its device until it returns.
        /// </summary>
        private void HandleDeviceRemoved(NikonManager sender, NikonDevice removedDevice)
        {
            lock (sync)
            {
                if (removedDevice == null || device == null)
                {
                    return;
                }

                if (removedDevice.Id != device.Id)
                {
                    return;
                }

                device = null;
                liveViewActive = false;
                sessionOpen = false;
            }
        }

        /// <summary>
        /// Takes the first device in index order whose name matches; with no model expected, that
        /// is device 0 if one exists. Returns false when there is no manager or no match.
        /// </summary>
        private bool TryAttachMatchingDevice()
        {
            if (manager == null)
            {
                return false;
            }

            var count = manager.DeviceCount;
            for (uint index = 0; index < count; index++)
            {
                var candidate = manager.GetDeviceByIndex(index);
                if (candidate == null)
                {
                    continue;
                }

                if (!MatchesExpectedModel(candidate.Name))
                {
                    continue;
                }

                device = candidate;
                activeModel = candidate.Name ?? string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Throws unless a session is open with a device. Returns early when live view is already
        /// on, so every command can call it freely.
        /// </summary>
        private void StartLiveViewInternal()
        {
            EnsureDeviceReady();
            if (liveViewActive)
            {
                return;
            }

            Console.Error.WriteLine("[NikonSdkBridge] StartLiveViewInternal: setting LiveViewEnabled=true");
            Console.Error.Flush();

            // Run it on the thread pool with a hard timeout so the caller doesn't hang.
            Exception enableException = null;
            // On timeout the queued work is not cancelled and liveViewActive stays false, so the
            // next command queues the setter again.
            var done = new ManualResetEventSlim(false);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    device.LiveViewEnabled = true;
                }
                catch (Exception ex)
                {
                    enableException = ex;
                }
                finally
                {
                    done.Set();
                }
            });

            if (!done.Wait(TimeSpan.FromSeconds(28)))
            {
                Console.Error.WriteLine("[NikonSdkBridge] StartLiveViewInternal: TIMEOUT waiting for LiveViewEnabled");
                Console.Error.Flush();
                throw new InvalidOperationException(
                    "Nikon SDK timed out enabling live view. The camera may need to be power-cycled.");
            }

            // An exception from the setter is carried back through enableException and rethrown on
            // the calling thread.
            if (enableException != null)
            {
                Console.Error.WriteLine("[NikonSdkBridge] StartLiveViewInternal: exception from LiveViewEnabled: " + enableException.Message);
                Console.Error.Flush();
                throw enableException;
            }

            Console.Error.WriteLine("[NikonSdkBridge] StartLiveViewInternal: LiveViewEnabled=true succeeded");
            Console.Error.Flush();

            // After a 250 ms pause the preview settings are applied best-effort. liveViewActive is
            // set only after all of this, so any failure above leaves it false.
            Thread.Sleep(250);
            TryApplyLiveViewPreviewSettings();
            liveViewActive = true;
        }

        private void StopLiveViewInternal()
        {
            // Nothing to switch off with no session, no device or live view already off; the flag
            // is still cleared.
            if (!sessionOpen || device == null || !liveViewActive)
            {
                liveViewActive = false;
                return;
            }

            // If disabling throws, the finally still clears the flag and the exception reaches the
            // caller.
            try
            {
                device.LiveViewEnabled = false;
                Thread.Sleep(150);
            }
            finally
            {
                liveViewActive = false;
            }
        }

        private void EnsureDeviceReady()
        {
            if (!sessionOpen || device == null)
            {
                throw new InvalidOperationException("Nikon session is not open.");
            }
        }

        /// <summary>
        /// Substring match on normalized names: expected "X1" matches a device named "cam x1"
        /// (normalized "CAM X1"), and also one named "X10".
        /// </summary>
        private bool MatchesExpectedModel(string deviceName)
        {
            if (string.IsNullOrEmpty(expectedModel))
            {
                return true;
            }

            return NormalizeModelName(deviceName).Contains(expectedModel);
        }

        /// <summary>
        /// Null becomes empty, so a device without a name matches only when no model is expected.
        /// </summary>
        private static string NormalizeModelName(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Status snapshot attached to most responses; after a shutdown the string fields are
        /// empty.
        /// </summary>
        private Dictionary<string, object> BuildCameraInfo(string status)
        {
            return new Dictionary<string, object>
            {
                { "status", status },
                { "model", activeModel },
                { "expectedModel", expectedModel },
                { "md3Path", sessionMd3Path },
                { "runtimeDir", sessionRuntimeDir },
                { "liveViewActive", liveViewActive }
            };
        }

        /// <summary>
        /// Three best-effort writes, each logged and none thrown: LiveViewSelector to 0, and
        /// MovieManualSetting and LiveViewExposurePreview to 1 or true, in whichever form the
        /// capability takes.
        /// </summary>
        private void TryApplyLiveViewPreviewSettings()
        {
            TrySetLiveViewCapability(eNkMAIDCapability.kNkMAIDCapability_LiveViewSelector, 0, 0, false, "LiveViewSelector(Photo)");
            TrySetLiveViewCapability(eNkMAIDCapability.kNkMAIDCapability_MovieManualSetting, 1, 1, true, "MovieManualSetting(On)");
            TrySetLiveViewCapability(eNkMAIDCapability.kNkMAIDCapability_LiveViewExposurePreview, 1, 1, true, "LiveViewExposurePreview(On)");
        }

        /// <summary>
        /// Reads ForceAutoFocus and writes false only when the camera supports it and it is on,
        /// then pauses 120 ms; any exception is logged and swallowed.
        /// </summary>
        private void TryDisableForcedAutoFocus()
        {
            if (device == null)
            {
                return;
            }

            try
            {
                if (!device.SupportsCapability(eNkMAIDCapability.kNkMAIDCapability_ForceAutoFocus))
                {
                    return;
                }

                var forceAutoFocus = device.GetBoolean(eNkMAIDCapability.kNkMAIDCapability_ForceAutoFocus);
                if (!forceAutoFocus)
                {
                    return;
                }

                device.SetBoolean(eNkMAIDCapability.kNkMAIDCapability_ForceAutoFocus, false);
                Console.Error.WriteLine("[NikonSdkBridge] ForceAutoFocus disabled for still capture.");
                Console.Error.Flush();
                Thread.Sleep(120);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[NikonSdkBridge] ForceAutoFocus(false) not available: " + ex.Message);
                Console.Error.Flush();
            }
        }

        /// <summary>
        /// Chooses the setter from the capability's reported type and passes the matching one of
        /// the three values. Enum capabilities get the option equal to unsignedValue or
        /// integerValue. Every failure path logs to stderr and returns without throwing.
        /// </summary>
        private void TrySetLiveViewCapability(
            eNkMAIDCapability capability,
            uint unsignedValue,
            int integerValue,
            bool booleanValue,
            string label)
        {
            if (device == null)
            {
                return;
            }

            try
            {
                var capabilityType = device.GetCapabilityType(capability);
                switch (capabilityType)
                {
                    case eNkMAIDCapType.kNkMAIDCapType_Boolean:
                        device.SetBoolean(capability, booleanValue);
                        Console.Error.WriteLine("[NikonSdkBridge] " + label + " enabled via Boolean capability.");
                        Console.Error.Flush();
                        return;
                    case eNkMAIDCapType.kNkMAIDCapType_Unsigned:
                        device.SetUnsigned(capability, unsignedValue);
                        Console.Error.WriteLine("[NikonSdkBridge] " + label + " enabled via Unsigned capability.");
                        Console.Error.Flush();
                        return;
                    case eNkMAIDCapType.kNkMAIDCapType_Integer:
                        device.SetInteger(capability, integerValue);
                        Console.Error.WriteLine("[NikonSdkBridge] " + label + " enabled via Integer capability.");
                        Console.Error.Flush();
                        return;
                    case eNkMAIDCapType.kNkMAIDCapType_Enum:
                        NikonEnum enumValue;
                        if (!device.TryGetEnumControl(capability, out enumValue) || enumValue.Length <= 0)
                        {
                            Console.Error.WriteLine("[NikonSdkBridge] " + label + " enum capability is empty.");
                            Console.Error.Flush();
                            return;
                        }

                        var targetIndex = FindEnumOptionIndex(enumValue, unsignedValue, integerValue);
                        if (targetIndex < 0)
                        {
                            Console.Error.WriteLine("[NikonSdkBridge] " + label + " enum does not expose requested value.");
                            Console.Error.Flush();
                            return;
                        }

                        enumValue.Index = targetIndex;
                        device.SetEnum(capability, enumValue);
                        Console.Error.WriteLine("[NikonSdkBridge] " + label + " enabled via Enum capability.");
                        Console.Error.Flush();
                        return;
                    default:
                        Console.Error.WriteLine("[NikonSdkBridge] " + label + " unsupported capability type: " + capabilityType + ".");
                        Console.Error.Flush();
                        return;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[NikonSdkBridge] " + label + " not available: " + ex.Message);
                Console.Error.Flush();
            }
        }

        /// <summary>
        /// Returns null when the capability cannot be resolved or its enum is empty. Options with
        /// blank raw values, or repeating one already seen (ignoring case), are skipped in favour
        /// of the first, so settable is false when every option was skipped.
        /// </summary>
        private IDictionary<string, object> TryBuildControlPayload(NikonControlSpec spec)
        {
            eNkMAIDCapability capability;
            if (!NikonControlCatalog.TryResolveCapability(device, spec, out capability))
            {
                return null;
            }

            NikonEnum enumValue;
            if (!device.TryGetEnumControl(capability, out enumValue) || enumValue.Length <= 0)
            {
                return null;
            }

            var options = new List<IDictionary<string, object>>();
            var seenValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < enumValue.Length; index++)
            {
                var rawOption = enumValue.GetEnumValueByIndex(index);
                var rawValue = NikonControlCatalog.GetRawValueString(rawOption);
                if (string.IsNullOrWhiteSpace(rawValue) || !seenValues.Add(rawValue))
                {
                    continue;
                }

                options.Add(new Dictionary<string, object>
                {
                    { "value", rawValue },
                    { "label", NikonControlCatalog.FormatValue(spec, rawOption) }
                });
            }

            var currentRaw = NikonControlCatalog.GetRawValueString(enumValue.Value);
            return new Dictionary<string, object>
            {
                { "key", spec.Key },
                { "label", spec.Label },
                { "currentValue", currentRaw },
                { "currentLabel", NikonControlCatalog.FormatValue(spec, enumValue.Value) },
                { "options", options },
                { "settable", options.Count > 0 },
                { "requiresLiveView", spec.RequiresLiveView }
            };
        }

        /// <summary>
        /// Compares the trimmed request with each option's raw value and formatted label, ignoring
        /// case; the first match wins. No match throws, so this overload never returns -1.
        /// </summary>
        private static int FindEnumOptionIndex(NikonControlSpec spec, NikonEnum enumValue, string requestedValue)
        {
            var requested = (requestedValue ?? string.Empty).Trim();
            var matchingIndex = -1;
            for (var index = 0; index < enumValue.Length; index++)
            {
                var rawOption = enumValue.GetEnumValueByIndex(index);
                var rawValue = NikonControlCatalog.GetRawValueString(rawOption);
                var label = NikonControlCatalog.FormatValue(spec, rawOption);
                if (string.Equals(rawValue, requested, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(label, requested, StringComparison.OrdinalIgnoreCase))
                {
                    matchingIndex = index;
                    break;
                }
            }

            if (matchingIndex < 0)
            {
                throw new InvalidOperationException("Unsupported Nikon control value: " + requestedValue);
            }

            return matchingIndex;
        }

        /// <summary>
        /// Tries each option as a boxed uint, then a boxed int, then by parsing its invariant
        /// string form as either. For example, an option stored as the string "1" matches
        /// unsignedValue 1. Returns -1 when nothing matches.
        /// </summary>
        private static int FindEnumOptionIndex(NikonEnum enumValue, uint unsignedValue, int integerValue)
        {
            for (var index = 0; index < enumValue.Length; index++)
            {
                var option = enumValue.GetEnumValueByIndex(index);

                if (option is uint)
                {
                    var candidateUnsigned = (uint)option;
                    if (candidateUnsigned == unsignedValue)
                    {
                        return index;
                    }
                }

                if (option is int)
                {
                    var candidateInt = (int)option;
                    if (candidateInt == integerValue)
                    {
                        return index;
                    }
                }

                uint parsedUnsigned;
                if (uint.TryParse(Convert.ToString(option, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedUnsigned) &&
                    parsedUnsigned == unsignedValue)
                {
                    return index;
                }

                int parsedInt;
                if (int.TryParse(Convert.ToString(option, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInt) &&
                    parsedInt == integerValue)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Flags are cleared first, so the session counts as closed even if cleanup fails. Errors
        /// from unsubscribing, disabling live view and shutting down the manager are swallowed. The
        /// finally block always drops the manager, the device, the event and the stored session
        /// values.
        /// </summary>
        private void ShutdownInternal()
        {
            liveViewActive = false;
            sessionOpen = false;

            if (manager != null)
            {
                try
                {
                    manager.DeviceAdded -= HandleDeviceAdded;
                    manager.DeviceRemoved -= HandleDeviceRemoved;
                }
                catch
                {
                    // Ignore cleanup issues from the vendor SDK.
                }
            }

            try
            {
                if (device != null)
                {
                    try
                    {
                        device.LiveViewEnabled = false;
                    }
                    catch
                    {
                        // Ignore cleanup issues from the vendor SDK.
                    }
                }
            }
            finally
            {
                if (manager != null)
                {
                    try
                    {
                        manager.Shutdown();
                    }
                    catch
                    {
                        // Ignore cleanup issues from the vendor SDK.
                    }
                }

                manager = null;
                device = null;

                if (deviceReadyEvent != null)
                {
                    deviceReadyEvent.Dispose();
                    deviceReadyEvent = null;
                }

                sessionMd3Path = string.Empty;
                sessionRuntimeDir = string.Empty;
                expectedModel = string.Empty;
                activeModel = string.Empty;
            }
        }

        /// <summary>
        /// Appends a counter until the name is free: if IMG_a_1.jpg exists it tries IMG_a_1_1.jpg,
        /// then IMG_a_1_2.jpg.
        /// </summary>
        private static string EnsureUniquePath(string outputDir, string fileName)
        {
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            var currentPath = Path.Combine(outputDir, fileName);
            var counter = 1;

            while (File.Exists(currentPath))
            {
                currentPath = Path.Combine(outputDir, string.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", baseName, counter, extension));
                counter++;
            }

            return currentPath;
        }

        /// <summary>
        /// A file that cannot be deleted is left in place without an error.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
                // Ignore stale file cleanup failures.
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("NikonSession");
            }
        }

        /// <summary>
        /// A second call does nothing. The first shuts the session down and removes both frame
        /// files and the temporary folder, ignoring cleanup errors.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                ShutdownInternal();

                foreach (var framePath in liveViewFramePaths)
                {
                    TryDeleteFile(framePath);
                }

                try
                {
                    if (Directory.Exists(liveViewFrameDir))
                    {
                        Directory.Delete(liveViewFrameDir, true);
                    }
                }
                catch
                {
                    // Ignore temp cleanup issues.
                }
            }
        }
    }
}
