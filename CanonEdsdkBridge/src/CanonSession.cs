/*
 * Drives one Canon camera through the EDSDK. Every public operation takes the `sync` lock and on
 * first use starts the SDK, takes the first enumerated camera and opens a session. Results come
 * back as plain string-keyed dictionaries. Live view is switched on and off by reading and
 * rewriting the EVF mode and EVF output-device properties. Frames are copied out of an SDK memory
 * stream into one of two temporary JPEG files, used in turn. For a capture, live view is stopped,
 * saving to the host is configured and the shutter is fired. The object-event callback queues each
 * directory item the camera offers in `pendingTransfers` and signals `transferReady`; `Capture`
 * waits on that signal, then downloads every queued item. Most SDK calls go through busy-retry
 * helpers that call `Application.DoEvents` and sleep between attempts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using EDSDKLib;

namespace CanonEdsdkBridge
{
    /// <summary>
    /// Public operations serialize on `sync`. The SDK callbacks never take that lock; the only
    /// state they share with it is `pendingTransfers`, guarded by its own lock, and
    /// `transferReady`.
    /// </summary>
    internal sealed class CanonSession : IDisposable
    {
        /// <summary>
        /// Guards the session flags, the camera handles and the live-view counters; every public
        /// method except `Dispose`'s initial `disposed` check runs under it.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Set once for each queued transfer. Because it is auto-reset, several `Set` calls before
        /// one wait collapse into a single wake-up, so consumers drain the queue instead of
        /// counting signals.
        /// </summary>
        private readonly AutoResetEvent transferReady = new AutoResetEvent(false);
        /// <summary>
        /// Each entry holds one reference taken with `EdsRetain`. That reference is released by
        /// `DownloadDirectoryItem`, by the cancel loop in `Capture`, or by `ClearPendingTransfers`.
        /// </summary>
        private readonly Queue<IntPtr> pendingTransfers = new Queue<IntPtr>();
        /// <summary>
        /// A GUID-named directory per instance, so two sessions never write the same frame files;
        /// `Dispose` deletes it recursively.
        /// </summary>
        private readonly string liveViewFrameDir;
        /// <summary>
        /// Two frame slots that `GetLiveViewFrame` uses in turn, chosen by the frame sequence
        /// number.
        /// </summary>
        private readonly string[] liveViewFramePaths;
        /// <summary>
        /// The delegates are kept in fields so the GC cannot collect them while native code holds
        /// their function pointers; `Dispose` also calls `GC.KeepAlive` on them.
        /// </summary>
        private readonly EDSDK.EdsObjectEventHandler objectEventHandler;
        private readonly EDSDK.EdsPropertyEventHandler propertyEventHandler;
        private readonly EDSDK.EdsStateEventHandler stateEventHandler;

        private bool sdkInitialized;
        private bool sessionOpen;
        private bool disposed;
        /// <summary>
        /// Reset each time a session opens, so `ConfigureSaveToHost` sends SaveTo and capacity once
        /// per session.
        /// </summary>
        private bool saveToHostConfigured;
        /// <summary>
        /// Records what this class last did to live view, not a value read from the camera.
        /// `StartLiveViewInternal` and `StopLiveViewInternal` use it to skip repeat work.
        /// </summary>
        private bool liveViewActive;
        /// <summary>
        /// Incremented before use, so the first frame gets id 1 and lands in slot 1
        /// (`frame-b.jpg`).
        /// </summary>
        private int liveViewFrameSequence;
        /// <summary>
        /// `DateTime.MinValue` means no open session; `WaitForSessionSettle` then returns at once.
        /// </summary>
        private DateTime sessionOpenedAtUtc = DateTime.MinValue;
        /// <summary>
        /// The list the camera was taken from. It is released in `Dispose`, or before a new
        /// enumeration when no camera was found.
        /// </summary>
        private IntPtr cameraList = IntPtr.Zero;
        private IntPtr camera = IntPtr.Zero;
        /// <summary>
        /// Left at its default until a camera is connected; `BuildCameraInfo` turns its null
        /// strings into empty strings.
        /// </summary>
        private EDSDK.EdsDeviceInfo deviceInfo;

        /// <summary>
        /// Creates the temp frame directory eagerly, so construction can throw I/O exceptions
        /// before any SDK work happens.
        /// </summary>
        public CanonSession()
        {
            // Method-group conversions create each delegate once, and the same instance is
            // registered with the SDK later.
            objectEventHandler = HandleObjectEvent;
            propertyEventHandler = HandlePropertyEvent;
            stateEventHandler = HandleStateEvent;
            liveViewFrameDir = Path.Combine(
                Path.GetTempPath(),
                "photobooth-pro",
                "canon-edsdk-liveview",
                Guid.NewGuid().ToString("N")
            );
            Directory.CreateDirectory(liveViewFrameDir);
            liveViewFramePaths = new[]
            {
                Path.Combine(liveViewFrameDir, "frame-a.jpg"),
                Path.Combine(liveViewFrameDir, "frame-b.jpg"),
            };
        }

        /// <summary>
        /// Differs from `Open` only in the status string; both open the SDK session lazily and
        /// report the device description and port.
        /// </summary>
        public IDictionary<string, object> Probe()
        {
            lock (sync)
            {
                EnsureSessionOpen();
                return BuildCameraInfo("ready");
            }
        }

        public IDictionary<string, object> Open()
        {
            lock (sync)
            {
                EnsureSessionOpen();
                return BuildCameraInfo("open");
            }
        }

        /// <summary>
        /// Controls whose payload cannot be built are left out silently. Building a live-view
        /// control's payload starts live view as a side effect.
        /// </summary>
        public IDictionary<string, object> GetControls()
        {
            lock (sync)
            {
                EnsureSessionOpen();
                ExtendShutdownTimer();

                var controls = new List<IDictionary<string, object>>();
                foreach (var spec in CanonControlCatalog.SupportedControls)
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

        /// <summary>
        /// Flow: validate the key, start live view if the control needs it, parse the value, write
        /// it, pause, then read it back. A parse failure throws before anything is sent to the
        /// camera.
        /// </summary>
        public IDictionary<string, object> SetControl(string key, string value)
        {
            lock (sync)
            {
                EnsureSessionOpen();

                CanonControlSpec spec;
                // An unknown key throws before any camera call, so nothing changes on the camera.
                if (!CanonControlCatalog.TryGetControl(key, out spec))
                {
                    throw new InvalidOperationException("Unknown Canon control: " + key);
                }

                if (spec.RequiresLiveView)
                {
                    StartLiveViewInternal();
                }

                var parsedValue = ParseControlValue(value);
                // For the EVF AF mode property, the command that the error message calls
                // cancelling EVF AF (`DoEvfAf` with 0) is sent before the new mode is written.
                if (spec.PropertyId == EDSDK.PropID_Evf_AFMode)
                {
                    CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DoEvfAf, 0), "Cannot cancel EVF AF");
                }

                // The value is written as a 4-byte unsigned property; negative parsed values reach
                // the camera as their two's-complement bit pattern.
                CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, spec.PropertyId, 0, sizeof(uint), parsedValue), "Cannot set " + spec.Label);
                // Pumps messages and waits 120 ms so the camera can apply the change before it is
                // read back.
                Application.DoEvents();
                Thread.Sleep(120);
                ExtendShutdownTimer();

                // The read-back payload holds what the camera now reports, which can differ from
                // the requested value.
                var payload = TryBuildControlPayload(spec);
                if (payload == null)
                {
                    throw new InvalidOperationException("Canon control was set, but could not be read back: " + key);
                }
                return payload;
            }
        }

        public IDictionary<string, object> RunCommand(string commandKey)
        {
            lock (sync)
            {
                EnsureSessionOpen();

                // The key is trimmed and lower-cased, so " Zoom_5X " matches "zoom_5x". A null key
                // becomes empty and falls to the default case; the reply echoes the caller's
                // original string.
                switch ((commandKey ?? string.Empty).Trim().ToLowerInvariant())
                {
                    // Every command case starts live view first, because each one either drives
                    // the EVF or writes an EVF property.
                    case "evf_af":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DoEvfAf, 1), "Cannot trigger EVF autofocus");
                        break;
                    case "focus_near_1":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DriveLensEvf, 1), "Cannot drive focus nearer");
                        break;
                    case "focus_near_2":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DriveLensEvf, 2), "Cannot drive focus nearer");
                        break;
                    case "focus_near_3":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DriveLensEvf, 3), "Cannot drive focus nearer");
                        break;
                    case "focus_far_1":
                        StartLiveViewInternal();
                        // The three far cases send the same `DriveLensEvf` command as the near
                        // cases, with the parameters 0x8001 to 0x8003 in place of 1 to 3.
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DriveLensEvf, 0x8001), "Cannot drive focus farther");
                        break;
                    case "focus_far_2":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DriveLensEvf, 0x8002), "Cannot drive focus farther");
                        break;
                    case "focus_far_3":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DriveLensEvf, 0x8003), "Cannot drive focus farther");
                        break;
                    case "zoom_fit":
                        StartLiveViewInternal();
                        // `zoom_fit` writes 1, the same value `ReleaseCameraInteractionState`
                        // writes back when live view stops.
                        CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_Zoom, 0, sizeof(uint), 1), "Cannot set EVF zoom");
                        break;
                    case "zoom_5x":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_Zoom, 0, sizeof(uint), 5), "Cannot set EVF zoom");
                        break;
                    case "zoom_10x":
                        StartLiveViewInternal();
                        CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_Zoom, 0, sizeof(uint), 10), "Cannot set EVF zoom");
                        break;
                    default:
                        throw new InvalidOperationException("Unknown Canon command: " + commandKey);
                }

                // An 80 ms pause with message pumping after the command, before the keep-alive and
                // the reply.
                Application.DoEvents();
                Thread.Sleep(80);
                ExtendShutdownTimer();

                return new Dictionary<string, object>
                {
                    { "commandKey", commandKey },
                    { "status", "ok" }
                };
            }
        }

        public IDictionary<string, object> StartLiveView()
        {
            lock (sync)
            {
                EnsureSessionOpen();
                StartLiveViewInternal();
                return BuildCameraInfo("live-view-started");
            }
        }

        /// <summary>
        /// Never opens a session. With no session open it only reports the status, so a stop
        /// request cannot trigger camera discovery.
        /// </summary>
        public IDictionary<string, object> StopLiveView()
        {
            lock (sync)
            {
                if (!sessionOpen)
                {
                    return BuildCameraInfo("live-view-stopped");
                }

                StopLiveViewInternal();
                return BuildCameraInfo("live-view-stopped");
            }
        }

        /// <summary>
        /// Does the settle wait and the SaveTo setup ahead of time; a later `Capture` in the same
        /// session then finds `saveToHostConfigured` already set.
        /// </summary>
        public IDictionary<string, object> PrepareCapture()
        {
            lock (sync)
            {
                EnsureSessionOpen();
                EnsureCaptureStorageReady();
                ExtendShutdownTimer();
                return BuildCameraInfo("capture-prepared");
            }
        }

        /// <summary>
        /// Returns either the path of a freshly written JPEG frame, or a `pending` reply when the
        /// camera has no frame ready within the short polling window.
        /// </summary>
        public IDictionary<string, object> GetLiveViewFrame()
        {
            lock (sync)
            {
                EnsureSessionOpen();
                StartLiveViewInternal();
                ExtendShutdownTimer();

                IntPtr evfStream = IntPtr.Zero;
                IntPtr evfImage = IntPtr.Zero;

                try
                {
                    // The SDK memory stream is created with a 2 MiB initial size; the bytes
                    // written to disk are whatever length the stream reports after the download.
                    Check(EDSDK.EdsCreateMemoryStream(2 * 1024 * 1024, out evfStream), "Cannot create EVF stream");
                    Check(EDSDK.EdsCreateEvfImageRef(evfStream, out evfImage), "Cannot create EVF image reference");

                    // A 180 ms budget polled every 15 ms, so roughly a dozen attempts. Not-ready
                    // and busy results are retried; any other error throws immediately.
                    var waitDeadline = DateTime.UtcNow.AddMilliseconds(180);
                    var err = EDSDK.EDS_ERR_OK;
                    while (DateTime.UtcNow < waitDeadline)
                    {
                        err = EDSDK.EdsDownloadEvfImage(camera, evfImage);
                        if (err == EDSDK.EDS_ERR_OK)
                        {
                            break;
                        }
                        if (err != EDSDK.EDS_ERR_OBJECT_NOTREADY && err != EDSDK.EDS_ERR_DEVICE_BUSY)
                        {
                            throw CanonEdsdkException.ForError(err, "Cannot download EVF frame");
                        }
                        Thread.Sleep(15);
                    }

                    // A frame still not ready, or the device still busy, when the budget runs out
                    // is reported as pending with a null `dataUrl` instead of throwing, so the
                    // caller can simply ask again.
                    if (err == EDSDK.EDS_ERR_OBJECT_NOTREADY)
                    {
                        return new Dictionary<string, object>
                        {
                            { "dataUrl", null },
                            { "pending", true }
                        };
                    }

                    if (err == EDSDK.EDS_ERR_DEVICE_BUSY)
                    {
                        return new Dictionary<string, object>
                        {
                            { "dataUrl", null },
                            { "pending", true }
                        };
                    }

                    if (err != EDSDK.EDS_ERR_OK)
                    {
                        throw CanonEdsdkException.ForError(err, "Timed out waiting for EVF frame");
                    }

                    IntPtr dataPtr;
                    ulong dataLength;
                    Check(EDSDK.EdsGetPointer(evfStream, out dataPtr), "Cannot access EVF buffer");
                    Check(EDSDK.EdsGetLength(evfStream, out dataLength), "Cannot get EVF length");

                    if (dataPtr == IntPtr.Zero || dataLength == 0UL)
                    {
                        throw new InvalidOperationException("EVF frame is empty.");
                    }

                    var bytes = new byte[(int)dataLength];
                    Marshal.Copy(dataPtr, bytes, 0, bytes.Length);
                    liveViewFrameSequence += 1;
                    // Frame 1 goes to slot 1 (`frame-b`), frame 2 to slot 0 (`frame-a`), frame 3
                    // to slot 1, and so on, so each write replaces the file not written last.
                    var frameSlot = liveViewFrameSequence % liveViewFramePaths.Length;
                    var frameFilePath = liveViewFramePaths[frameSlot];
                    File.WriteAllBytes(frameFilePath, bytes);
                    return new Dictionary<string, object>
                    {
                        { "filePath", frameFilePath },
                        { "frameId", liveViewFrameSequence },
                        { "mime", "image/jpeg" },
                        { "bytes", bytes.Length }
                    };
                }
                finally
                {
                    // Runs on every path, including the pending replies and the exceptions. It
                    // releases the image reference before the stream it was created on.
                    if (evfImage != IntPtr.Zero) EDSDK.EdsRelease(evfImage);
                    if (evfStream != IntPtr.Zero) EDSDK.EdsRelease(evfStream);
                }
            }
        }

        public IDictionary<string, object> Capture(string outputDir)
        {
            // Validated before the lock, so a missing directory fails without touching the camera.
            if (string.IsNullOrWhiteSpace(outputDir))
            {
                throw new InvalidOperationException("Output directory is required.");
            }

            lock (sync)
            {
                EnsureSessionOpen();
                // Live view is stopped and storage configured before the directory is created and
                // the shutter fired, because the camera is asked to save to the host.
                StopLiveViewForCapture();
                EnsureCaptureStorageReady();
                ExtendShutdownTimer();
                Directory.CreateDirectory(outputDir);
                // Cancels transfer requests left over from earlier activity, so they are not
                // mistaken for items from this shot.
                ClearPendingTransfers();
                TriggerStillCapture();
                // One 20-second deadline covers both the wait for the first transfer request and
                // the batch collection after it.
                var captureDeadline = DateTime.UtcNow.AddSeconds(20);
                var dirItems = CollectTransferBatch(captureDeadline);
                if (dirItems.Count == 0)
                {
                    throw new TimeoutException("Camera did not request file transfer in time.");
                }

                var downloads = new List<IDictionary<string, object>>();
                // A download failure throws out of the loop; DownloadDirectoryItem releases its
                // own item, and the items not reached yet are cancelled and released here.
                for (var index = 0; index < dirItems.Count; index++)
                {
                    try
                    {
                        downloads.Add(DownloadDirectoryItem(dirItems[index], outputDir));
                    }
                    catch
                    {
                        for (var rest = index + 1; rest < dirItems.Count; rest++)
                        {
                            EDSDK.EdsDownloadCancel(dirItems[rest]);
                            EDSDK.EdsRelease(dirItems[rest]);
                        }
                        throw;
                    }
                }

                // The result is the first download with a .jpg, .jpeg or .png extension, otherwise
                // the first download. For example, a raw file and a JPEG from one shot give the
                // JPEG as the result.
                IDictionary<string, object> result = null;
                foreach (var download in downloads)
                {
                    if (IsPreviewablePath(Convert.ToString(download["filePath"])))
                    {
                        result = download;
                        break;
                    }
                }
                if (result == null && downloads.Count > 0)
                {
                    result = downloads[0];
                }
                if (result == null)
                {
                    throw new InvalidOperationException("No capture file was downloaded.");
                }

                var resultPath = Convert.ToString(result["filePath"]);
                // Every other download that is not a previewable image is deleted. A lone
                // non-image file is the result itself, matched by path, and so is kept. Delete
                // failures are ignored.
                foreach (var download in downloads)
                {
                    var candidatePath = Convert.ToString(download["filePath"]);
                    if (string.IsNullOrWhiteSpace(candidatePath) ||
                        string.Equals(candidatePath, resultPath, StringComparison.OrdinalIgnoreCase) ||
                        IsPreviewablePath(candidatePath))
                    {
                        continue;
                    }

                    if (!File.Exists(candidatePath))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(candidatePath);
                    }
                    catch
                    {
                    }
                }

                // Lists the paths of all downloads in order, including those just deleted from
                // disk.
                result["allFilePaths"] = downloads
                    .ConvertAll(download => Convert.ToString(download["filePath"]))
                    .ToArray();

                return result;
            }
        }

        /// <summary>
        /// Only stops live view and pumps messages. The session stays open and the SDK stays
        /// initialized until `Dispose`, so later calls reuse them.
        /// </summary>
        public IDictionary<string, object> Shutdown()
        {
            lock (sync)
            {
                if (sessionOpen)
                {
                    StopLiveViewInternal();
                    Application.DoEvents();
                    Thread.Sleep(250);
                    Application.DoEvents();
                }
                return BuildCameraInfo("shutdown");
            }
        }

        /// <summary>
        /// Tries `TakePicture` up to 8 times, 500 ms apart, while the camera reports busy or
        /// not-ready. Any other error, or 8 busy results in a row, falls through to pressing and
        /// then releasing the shutter button, each step with its own busy retries.
        /// </summary>
        private void TriggerStillCapture()
        {
            uint err = EDSDK.EDS_ERR_OK;
            for (var attempt = 0; attempt < 8; attempt++)
            {
                err = EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_TakePicture, 0);
                if (err == EDSDK.EDS_ERR_OK)
                {
                    return;
                }

                if (!IsBusyRetryable(err))
                {
                    break;
                }

                // Keeps the camera awake during the retries.
                ExtendShutdownTimer();
                Application.DoEvents();
                Thread.Sleep(500);
            }

            CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_PressShutterButton, 3), "Cannot press shutter", attempts: 10, sleepMs: 500);
            CheckWithBusyRetry(() => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_PressShutterButton, 0), "Cannot release shutter", attempts: 10, sleepMs: 300);
        }

        public void Dispose()
        {
            // The flag is checked and set outside the lock, and `Dispose` returns early on any
            // later call.
            if (disposed) return;
            disposed = true;

            lock (sync)
            {
                try
                {
                    if (sessionOpen)
                    {
                        try
                        {
                            // Errors while stopping live view are swallowed, so the session is
                            // still closed. The close call's error code is not checked either.
                            StopLiveViewInternal();
                        }
                        catch
                        {
                        }
                        EDSDK.EdsCloseSession(camera);
                        sessionOpen = false;
                        saveToHostConfigured = false;
                        liveViewActive = false;
                        sessionOpenedAtUtc = DateTime.MinValue;
                    }
                }
                finally
                {
                    // Teardown order: release queued transfer items, then the camera, then the
                    // camera list, and last terminate the SDK, which happens only if this instance
                    // initialized it.
                    ClearPendingTransfers();
                    if (camera != IntPtr.Zero)
                    {
                        EDSDK.EdsRelease(camera);
                        camera = IntPtr.Zero;
                    }
                    if (cameraList != IntPtr.Zero)
                    {
                        EDSDK.EdsRelease(cameraList);
                        cameraList = IntPtr.Zero;
                    }
                    if (sdkInitialized)
                    {
                        EDSDK.EdsTerminateSDK();
                        sdkInitialized = false;
                    }
                }
            }

            // Disposed after the lock is released; nothing in the class waits on the event again
            // after this point.
            transferReady.Dispose();
            try
            {
                if (Directory.Exists(liveViewFrameDir))
                {
                    Directory.Delete(liveViewFrameDir, true);
                }
            }
            catch
            {
            }
            // Keeps the callback delegates reachable until this point.
            GC.KeepAlive(objectEventHandler);
            GC.KeepAlive(propertyEventHandler);
            GC.KeepAlive(stateEventHandler);
        }

        /// <summary>
        /// Takes ownership of `dirItem`: its reference and the output stream are released in
        /// `finally`, whether the download succeeds or throws.
        /// </summary>
        private IDictionary<string, object> DownloadDirectoryItem(IntPtr dirItem, string outputDir)
        {
            IntPtr stream = IntPtr.Zero;
            try
            {
                EDSDK.EdsDirectoryItemInfo info;
                Check(EDSDK.EdsGetDirectoryItemInfo(dirItem, out info), "Cannot read captured file info");

                // `Path.GetFileName` drops any directory parts from the name the camera reports,
                // so the file is written directly inside `outputDir`.
                var safeName = Path.GetFileName(info.szFileName);
                var outputPath = GetUniqueOutputPath(outputDir, safeName);

                // `CreateAlways` would overwrite an existing file; `GetUniqueOutputPath` has
                // already picked a name that did not exist.
                Check(EDSDK.EdsCreateFileStream(outputPath, EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDK.EdsAccess.ReadWrite, out stream), "Cannot create output stream");
                Check(EDSDK.EdsDownload(dirItem, info.Size, stream), "Cannot download captured file");
                // Tells the SDK the transfer finished, after the whole reported size has been
                // written to the stream.
                Check(EDSDK.EdsDownloadComplete(dirItem), "Cannot complete file download");

                return new Dictionary<string, object>
                {
                    { "filePath", outputPath },
                    { "fileName", Path.GetFileName(outputPath) },
                    { "size", (long)info.Size }
                };
            }
            finally
            {
                if (stream != IntPtr.Zero) EDSDK.EdsRelease(stream);
                if (dirItem != IntPtr.Zero) EDSDK.EdsRelease(dirItem);
            }
        }

        /// <summary>
        /// If "IMG_0001.JPG" exists, tries "IMG_0001_1.JPG", then "IMG_0001_2.JPG", and returns the
        /// first free name. A blank name becomes "canon_&lt;UTC ticks&gt;.jpg".
        /// </summary>
        private string GetUniqueOutputPath(string outputDir, string fileName)
        {
            var safeFileName = string.IsNullOrWhiteSpace(fileName)
                ? ("canon_" + DateTime.UtcNow.Ticks + ".jpg")
                : fileName;

            var candidate = Path.Combine(outputDir, safeFileName);
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            var stem = Path.GetFileNameWithoutExtension(safeFileName);
            var ext = Path.GetExtension(safeFileName);
            var index = 1;
            while (true)
            {
                var next = Path.Combine(outputDir, stem + "_" + index + ext);
                if (!File.Exists(next))
                {
                    return next;
                }
                index++;
            }
        }

        /// <summary>
        /// Order matters: SDK, then camera handle, then session. Each step is skipped when already
        /// done, so repeated calls are cheap once a session is open.
        /// </summary>
        private void EnsureSessionOpen()
        {
            EnsureSdkInitialized();
            EnsureCameraConnected();

            if (sessionOpen)
            {
                return;
            }

            CheckWithBusyRetry(() => EDSDK.EdsOpenSession(camera), "Cannot open camera session");

            sessionOpen = true;
            saveToHostConfigured = false;
            liveViewActive = false;
            // The open time is recorded before the 250 ms sleep, so `WaitForSessionSettle` counts
            // that sleep toward the session's age.
            sessionOpenedAtUtc = DateTime.UtcNow;
            Thread.Sleep(250);
            Application.DoEvents();
            ExtendShutdownTimer();
        }

        private void EnsureSdkInitialized()
        {
            if (sdkInitialized)
            {
                return;
            }

            Check(EDSDK.EdsInitializeSDK(), "Cannot initialize Canon SDK");
            sdkInitialized = true;
        }

        /// <summary>
        /// Once a camera handle exists it is reused; there is no re-enumeration while `camera` is
        /// non-zero.
        /// </summary>
        private void EnsureCameraConnected()
        {
            if (camera != IntPtr.Zero)
            {
                return;
            }

            // A list kept from an earlier call that found no camera is released before it is
            // replaced.
            if (cameraList != IntPtr.Zero)
            {
                EDSDK.EdsRelease(cameraList);
                cameraList = IntPtr.Zero;
            }

            Check(EDSDK.EdsGetCameraList(out cameraList), "Cannot enumerate cameras");

            int count;
            Check(EDSDK.EdsGetChildCount(cameraList, out count), "Cannot count cameras");

            if (count <= 0)
            {
                throw new InvalidOperationException("No Canon camera detected.");
            }

            // Always takes index 0, so with several cameras attached only the first in the SDK's
            // list is used.
            Check(EDSDK.EdsGetChildAtIndex(cameraList, 0, out camera), "Cannot access first camera");
            Check(EDSDK.EdsGetDeviceInfo(camera, out deviceInfo), "Cannot read camera info");

            // The three handlers are registered right after the handle is obtained, so object
            // events such as transfer requests are routed to `HandleObjectEvent` before any
            // command is sent.
            Check(EDSDK.EdsSetPropertyEventHandler(camera, EDSDK.PropertyEvent_All, propertyEventHandler, IntPtr.Zero), "Cannot register property handler");
            Check(EDSDK.EdsSetObjectEventHandler(camera, EDSDK.ObjectEvent_All, objectEventHandler, IntPtr.Zero), "Cannot register object handler");
            Check(EDSDK.EdsSetCameraStateEventHandler(camera, EDSDK.StateEvent_All, stateEventHandler, IntPtr.Zero), "Cannot register state handler");
        }

        /// <summary>
        /// Waits until the session is at least 700 ms old before setting SaveTo.
        /// </summary>
        private void EnsureCaptureStorageReady()
        {
            EnsureSessionOpen();
            WaitForSessionSettle(700);
            ConfigureSaveToHost();
        }

        private void ConfigureSaveToHost()
        {
            if (saveToHostConfigured)
            {
                return;
            }

            // The numeric SaveTo value this code writes, which its error message names as host.
            uint saveTo = 2;
            CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_SaveTo, 0, sizeof(int), saveTo), "Cannot set SaveTo host");

            // Reports a capacity of `int.MaxValue` free clusters with 4096-byte sectors, and sets
            // `Reset` to 1.
            var capacity = new EDSDK.EdsCapacity
            {
                NumberOfFreeClusters = int.MaxValue,
                BytesPerSector = 4096,
                Reset = 1
            };
            CheckWithBusyRetry(() => EDSDK.EdsSetCapacity(camera, capacity), "Cannot set host capacity");

            // Marked configured only after both writes succeed; a failure throws and the next
            // capture tries again.
            saveToHostConfigured = true;
            Application.DoEvents();
            Thread.Sleep(300);
            Application.DoEvents();
        }

        /// <summary>
        /// Sends the `DoEvfAf` 0 command even when this class did not start live view; the error
        /// code is ignored, and the catch covers only managed exceptions.
        /// </summary>
        private void StopLiveViewForCapture()
        {
            if (!sessionOpen)
            {
                return;
            }

            try
            {
                EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DoEvfAf, 0);
            }
            catch
            {
            }

            // A no-op unless `liveViewActive` is set.
            StopLiveViewInternal();
            Application.DoEvents();
            Thread.Sleep(180);
            Application.DoEvents();
        }

        private void StartLiveViewInternal()
        {
            if (liveViewActive)
            {
                return;
            }

            // The first live-view start waits until the session is at least one second old.
            WaitForSessionSettle(1000);

            uint evfMode = 0;
            uint evfModeErr = GetPropertyUInt32WithBusyRetry(EDSDK.PropID_Evf_Mode, out evfMode);

            // `PROPERTIES_UNAVAILABLE` is tolerated. `evfMode` then keeps whatever the last read
            // left in it, starting from 0, and if it is 0 the code tries to enable mode 1.
            if (evfModeErr != EDSDK.EDS_ERR_OK && evfModeErr != EDSDK.EDS_ERR_PROPERTIES_UNAVAILABLE)
            {
                throw CanonEdsdkException.ForError(evfModeErr, "Cannot read EVF mode");
            }

            if (evfMode == 0)
            {
                evfMode = 1;
                CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_Mode, 0, sizeof(uint), evfMode), "Cannot enable EVF mode");
                Thread.Sleep(200);
                Application.DoEvents();
            }

            uint outputDevice = 0;
            uint outputDeviceErr = GetPropertyUInt32WithBusyRetry(EDSDK.PropID_Evf_OutputDevice, out outputDevice);
            if (outputDeviceErr != EDSDK.EDS_ERR_OK)
            {
                throw CanonEdsdkException.ForError(outputDeviceErr, "Cannot read EVF output device");
            }

            // The PC bit is ORed in, so any output device already enabled stays enabled.
            if ((outputDevice & EDSDK.EvfOutputDevice_PC) == 0)
            {
                outputDevice |= EDSDK.EvfOutputDevice_PC;
                CheckWithBusyRetry(() => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_OutputDevice, 0, sizeof(uint), outputDevice), "Cannot route EVF to PC");
                Thread.Sleep(200);
                Application.DoEvents();
            }

            // Set only after both properties are in place. A throw earlier leaves it false, so the
            // next call tries the whole sequence again.
            liveViewActive = true;
        }

        /// <summary>
        /// The retry budgets are shorter (8 × 120 ms), and the write results are discarded, so SDK
        /// error codes never make stopping throw. The flag is cleared even if the camera rejected a
        /// write.
        /// </summary>
        private void StopLiveViewInternal()
        {
            if (!sessionOpen || !liveViewActive)
            {
                return;
            }

            ReleaseCameraInteractionState();

            uint outputDevice = 0;
            if (GetPropertyUInt32WithBusyRetry(EDSDK.PropID_Evf_OutputDevice, out outputDevice, 8, 120) == EDSDK.EDS_ERR_OK &&
                (outputDevice & EDSDK.EvfOutputDevice_PC) != 0)
            {
                // Clears only the PC bit, leaving other output routes as they were.
                outputDevice &= ~EDSDK.EvfOutputDevice_PC;
                RetryBusy(
                    () => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_OutputDevice, 0, sizeof(uint), outputDevice),
                    attempts: 8,
                    sleepMs: 120
                );
            }

            uint evfMode = 0;
            if (GetPropertyUInt32WithBusyRetry(EDSDK.PropID_Evf_Mode, out evfMode, 8, 120) == EDSDK.EDS_ERR_OK && evfMode != 0)
            {
                evfMode = 0;
                RetryBusy(
                    () => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_Mode, 0, sizeof(uint), evfMode),
                    attempts: 8,
                    sleepMs: 120
                );
            }

            Application.DoEvents();
            Thread.Sleep(180);
            Application.DoEvents();
            liveViewActive = false;
        }

        /// <summary>
        /// Best effort: sends `DoEvfAf` 0 and the shutter-button command with 0, and resets EVF
        /// zoom to 1, ignoring every result.
        /// </summary>
        private void ReleaseCameraInteractionState()
        {
            if (!sessionOpen)
            {
                return;
            }

            RetryBusy(
                () => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_DoEvfAf, 0),
                attempts: 6,
                sleepMs: 120
            );
            RetryBusy(
                () => EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_PressShutterButton, 0),
                attempts: 6,
                sleepMs: 120
            );
            RetryBusy(
                () => EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_Zoom, 0, sizeof(uint), 1),
                attempts: 4,
                sleepMs: 120
            );
        }

        /// <summary>
        /// Sent without checking the result, and only while a session is open.
        /// </summary>
        private void ExtendShutdownTimer()
        {
            if (!sessionOpen)
            {
                return;
            }
            EDSDK.EdsSendCommand(camera, EDSDK.CameraCommand_ExtendShutDownTimer, 0);
        }

        /// <summary>
        /// Sleeps only for the time the session still lacks. For example, `minAgeMs` 1000 with a
        /// session 300 ms old sleeps 700 ms; the cast drops any fraction of a millisecond.
        /// </summary>
        private void WaitForSessionSettle(int minAgeMs)
        {
            if (!sessionOpen || sessionOpenedAtUtc == DateTime.MinValue)
            {
                return;
            }

            var sessionAgeMs = (DateTime.UtcNow - sessionOpenedAtUtc).TotalMilliseconds;
            var remainingMs = minAgeMs - sessionAgeMs;
            if (remainingMs <= 0)
            {
                return;
            }

            Application.DoEvents();
            Thread.Sleep((int)remainingMs);
            Application.DoEvents();
        }

        private IDictionary<string, object> BuildCameraInfo(string status)
        {
            return new Dictionary<string, object>
            {
                { "status", status },
                { "productName", deviceInfo.szDeviceDescription ?? string.Empty },
                { "portName", deviceInfo.szPortName ?? string.Empty }
            };
        }

        /// <summary>
        /// Returns null rather than throwing when the property cannot be read, or when the read
        /// fails and no options are listed; any exception also becomes null.
        /// </summary>
        private IDictionary<string, object> TryBuildControlPayload(CanonControlSpec spec)
        {
            try
            {
                if (spec.RequiresLiveView)
                {
                    StartLiveViewInternal();
                }

                int currentValue;
                uint currentErr = GetPropertyInt32WithBusyRetry(spec.PropertyId, out currentValue);
                if (currentErr != EDSDK.EDS_ERR_OK &&
                    currentErr != EDSDK.EDS_ERR_PROPERTIES_UNAVAILABLE)
                {
                    return null;
                }

                EDSDK.EdsPropertyDesc desc;
                uint descErr = GetPropertyDescWithBusyRetry(spec.PropertyId, out desc);
                var options = new List<IDictionary<string, object>>();
                var values = new HashSet<int>();

                // A failed description read just leaves the option list empty; the current value
                // alone can still produce a payload.
                if (descErr == EDSDK.EDS_ERR_OK && desc.PropDesc != null)
                {
                    // The count is clamped to both `NumElements` and the actual array length, and
                    // never goes below 0.
                    var count = Math.Max(0, Math.Min(desc.NumElements, desc.PropDesc.Length));
                    for (var i = 0; i < count; i++)
                    {
                        var optionValue = desc.PropDesc[i];
                        // Duplicate option values are skipped; `values` also lets the current
                        // value be checked against the list later.
                        if (!values.Add(optionValue))
                        {
                            continue;
                        }

                        options.Add(new Dictionary<string, object>
                        {
                            { "value", SerializeControlValue(optionValue) },
                            { "label", CanonControlCatalog.FormatValue(spec, optionValue) }
                        });
                    }
                }

                // Computed before the current value is added, so `settable` reflects only the
                // options listed by the camera.
                var settable = options.Count > 0;
                if (currentErr != EDSDK.EDS_ERR_OK && options.Count == 0)
                {
                    return null;
                }

                // A current value missing from the listed options is put first. For example,
                // options {1, 2} with current 3 give [3, 1, 2], and `settable` stays true.
                if (currentErr == EDSDK.EDS_ERR_OK && values.Add(currentValue))
                {
                    options.Insert(0, new Dictionary<string, object>
                    {
                        { "value", SerializeControlValue(currentValue) },
                        { "label", CanonControlCatalog.FormatValue(spec, currentValue) }
                    });
                }

                return new Dictionary<string, object>
                {
                    { "key", spec.Key },
                    { "label", spec.Label },
                    { "currentValue", currentErr == EDSDK.EDS_ERR_OK ? SerializeControlValue(currentValue) : string.Empty },
                    { "currentLabel", currentErr == EDSDK.EDS_ERR_OK ? CanonControlCatalog.FormatValue(spec, currentValue) : "Unavailable" },
                    { "currentRaw", currentErr == EDSDK.EDS_ERR_OK ? (object)currentValue : null },
                    { "options", options },
                    { "settable", settable },
                    { "requiresLiveView", spec.RequiresLiveView }
                };
            }
            catch
            {
                return null;
            }
        }

        private static string SerializeControlValue(int value)
        {
            return value.ToString();
        }

        /// <summary>
        /// A "0x" prefix is parsed as hex: "0x10" gives 16, and "0xFFFFFFFF" becomes -1 through the
        /// default unchecked cast. Anything else goes through `int.Parse`, which throws on bad
        /// input.
        /// </summary>
        private static int ParseControlValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Control value is required.");
            }

            var trimmed = value.Trim();
            if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return (int)Convert.ToUInt32(trimmed.Substring(2), 16);
            }

            return int.Parse(trimmed);
        }

        /// <summary>
        /// Cancels and releases every queued item under the queue lock, then drains any pending
        /// signal so a stale `Set` cannot wake the next wait.
        /// </summary>
        private void ClearPendingTransfers()
        {
            lock (pendingTransfers)
            {
                while (pendingTransfers.Count > 0)
                {
                    var dirItem = pendingTransfers.Dequeue();
                    if (dirItem != IntPtr.Zero)
                    {
                        try
                        {
                            EDSDK.EdsDownloadCancel(dirItem);
                        }
                        catch
                        {
                        }
                        EDSDK.EdsRelease(dirItem);
                    }
                }
            }
            while (transferReady.WaitOne(0))
            {
            }
        }

        /// <summary>
        /// `IntPtr.Zero` doubles as "queue empty"; this works because `HandleObjectEvent` never
        /// enqueues a zero handle.
        /// </summary>
        private IntPtr DequeuePendingTransfer()
        {
            lock (pendingTransfers)
            {
                return pendingTransfers.Count == 0 ? IntPtr.Zero : pendingTransfers.Dequeue();
            }
        }

        /// <summary>
        /// After the first item arrives, keeps collecting until no new item has come for 320 ms;
        /// each new arrival resets that window to 220 ms. For example, a second item at 150 ms
        /// extends collection to about 370 ms. The whole batch stops at the capture deadline.
        /// </summary>
        private List<IntPtr> CollectTransferBatch(DateTime captureDeadline)
        {
            var transfers = new List<IntPtr>();
            // Returns an empty list when no request arrives before the deadline; `Capture` turns
            // that into a `TimeoutException`.
            var firstTransfer = WaitForNextTransfer(captureDeadline);
            if (firstTransfer == IntPtr.Zero)
            {
                return transfers;
            }

            transfers.Add(firstTransfer);
            var quietUntil = DateTime.UtcNow.AddMilliseconds(320);
            while (DateTime.UtcNow < quietUntil && DateTime.UtcNow < captureDeadline)
            {
                Application.DoEvents();
                IntPtr dirItem;
                var gotNext = false;
                while ((dirItem = DequeuePendingTransfer()) != IntPtr.Zero)
                {
                    transfers.Add(dirItem);
                    gotNext = true;
                }

                if (gotNext)
                {
                    quietUntil = DateTime.UtcNow.AddMilliseconds(220);
                    continue;
                }

                // Waits up to 60 ms for a new signal before checking the clock and the queue
                // again.
                transferReady.WaitOne(60);
            }

            return transfers;
        }

        /// <summary>
        /// Waits in slices of at most 100 ms, and never less than 1 ms, pumping messages each time.
        /// A signal that finds the queue empty just loops until the deadline.
        /// </summary>
        private IntPtr WaitForNextTransfer(DateTime deadline)
        {
            while (DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                var remaining = deadline - DateTime.UtcNow;
                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }

                var waitMs = remaining.TotalMilliseconds > 100 ? 100 : (int)remaining.TotalMilliseconds;
                if (waitMs < 1)
                {
                    waitMs = 1;
                }

                if (transferReady.WaitOne(waitMs))
                {
                    Application.DoEvents();
                    var dirItem = DequeuePendingTransfer();
                    if (dirItem != IntPtr.Zero)
                    {
                        return dirItem;
                    }
                }
            }

            return IntPtr.Zero;
        }

        private static bool IsPreviewablePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var ext = Path.GetExtension(path);
            return string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the two transfer-request events are acted on. Each one takes its own reference with
        /// `EdsRetain`, so the item outlives the callback until a consumer releases it. Every event
        /// gets `EDS_ERR_OK`.
        /// </summary>
        private uint HandleObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            if (inRef == IntPtr.Zero)
            {
                return EDSDK.EDS_ERR_OK;
            }

            if (inEvent == EDSDK.ObjectEvent_DirItemRequestTransfer || inEvent == EDSDK.ObjectEvent_DirItemRequestTransferDT)
            {
                EDSDK.EdsRetain(inRef);
                lock (pendingTransfers)
                {
                    pendingTransfers.Enqueue(inRef);
                }
                transferReady.Set();
            }

            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Accepts property events and does nothing with them.
        /// </summary>
        private uint HandlePropertyEvent(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext)
        {
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Accepts camera state events and does nothing with them.
        /// </summary>
        private uint HandleStateEvent(uint inEvent, uint inParameter, IntPtr inContext)
        {
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Converts any non-OK SDK code into a `CanonEdsdkException` with the given message.
        /// </summary>
        private static void Check(uint err, string message)
        {
            if (err != EDSDK.EDS_ERR_OK)
            {
                throw CanonEdsdkException.ForError(err, message);
            }
        }

        /// <summary>
        /// Busy and not-ready are the only codes the retry helpers treat as transient.
        /// </summary>
        private static bool IsBusyRetryable(uint err)
        {
            return err == EDSDK.EDS_ERR_DEVICE_BUSY || err == EDSDK.EDS_ERR_OBJECT_NOTREADY;
        }

        /// <summary>
        /// Returns the first result that is not busy or not-ready, or the last result after all
        /// attempts. With the defaults, 12 busy results sleep about 2.4 seconds in total before
        /// busy is returned.
        /// </summary>
        private static uint RetryBusy(Func<uint> action, int attempts = 12, int sleepMs = 200)
        {
            uint err = EDSDK.EDS_ERR_OK;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                err = action();
                if (!IsBusyRetryable(err))
                {
                    return err;
                }

                Application.DoEvents();
                Thread.Sleep(sleepMs);
            }

            return err;
        }

        private static void CheckWithBusyRetry(Func<uint> action, string message, int attempts = 12, int sleepMs = 200)
        {
            Check(RetryBusy(action, attempts, sleepMs), message);
        }

        /// <summary>
        /// `value` gets whatever the last read left in `current`, starting from 0, even when an
        /// error code is returned.
        /// </summary>
        private uint GetPropertyUInt32WithBusyRetry(uint propertyId, out uint value, int attempts = 12, int sleepMs = 200)
        {
            uint err = EDSDK.EDS_ERR_OK;
            uint current = 0;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                err = EDSDK.EdsGetPropertyData(camera, propertyId, 0, out current);
                if (!IsBusyRetryable(err))
                {
                    value = current;
                    return err;
                }

                Application.DoEvents();
                Thread.Sleep(sleepMs);
            }

            value = current;
            return err;
        }

        private uint GetPropertyInt32WithBusyRetry(uint propertyId, out int value, int attempts = 12, int sleepMs = 200)
        {
            uint err = EDSDK.EDS_ERR_OK;
            uint current = 0;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                err = EDSDK.EdsGetPropertyData(camera, propertyId, 0, out current);
                if (!IsBusyRetryable(err))
                {
                    // Reinterprets the raw 32 bits, so 0xFFFFFFFF becomes -1.
                    value = unchecked((int)current);
                    return err;
                }

                Application.DoEvents();
                Thread.Sleep(sleepMs);
            }

            value = unchecked((int)current);
            return err;
        }

        /// <summary>
        /// Same retry pattern as the property reads, but for the property description; on failure
        /// `desc` may be the default struct with a null `PropDesc`.
        /// </summary>
        private uint GetPropertyDescWithBusyRetry(uint propertyId, out EDSDK.EdsPropertyDesc desc, int attempts = 12, int sleepMs = 200)
        {
            uint err = EDSDK.EDS_ERR_OK;
            EDSDK.EdsPropertyDesc current = default(EDSDK.EdsPropertyDesc);
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                err = EDSDK.EdsGetPropertyDesc(camera, propertyId, out current);
                if (!IsBusyRetryable(err))
                {
                    desc = current;
                    return err;
                }

                Application.DoEvents();
                Thread.Sleep(sleepMs);
            }

            desc = current;
            return err;
        }
    }
}
