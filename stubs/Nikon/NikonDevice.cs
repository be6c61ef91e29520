// Stand-in for the Nikon SDK wrapper's NikonDevice: one simulated camera whose capabilities are kept as
// state, with a live view and shots drawn on the spot (stubs/SimulatedFrame.cs). See README.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using CameraStubs;

namespace Nikon
{
    public class NikonDevice : NikonObject
    {
        // Image quality codes of this camera's CompressionLevel: 0-2 JPEG only, 3 RAW only, 4-6 RAW + JPEG.
        private const uint RawOnlyQuality = 3U;

        /// <summary>
        /// A capability's value: a NikonEnum, bool, uint or int; null for a command (process) capability.
        /// </summary>
        private readonly Dictionary<eNkMAIDCapability, object> capabilities = new Dictionary<eNkMAIDCapability, object>
        {
            { eNkMAIDCapability.kNkMAIDCapability_ExposureMode, new NikonEnum(0, 0U, 1U, 2U, 3U, 5U) },
            // This camera has no QualityModeNew: the catalog falls back to CompressionLevel.
            { eNkMAIDCapability.kNkMAIDCapability_CompressionLevel, new NikonEnum(2, 0U, 1U, 2U, 3U, 4U, 5U, 6U) },
            { eNkMAIDCapability.kNkMAIDCapability_DriveMode, new NikonEnum(0, 0U, 1U, 2U, 3U) },
            { eNkMAIDCapability.kNkMAIDCapability_MeteringMode, new NikonEnum(0, 0U, 1U, 2U, 4U) },
            { eNkMAIDCapability.kNkMAIDCapability_ISOControlSensitivity, new NikonEnum(2, 0U, 100U, 200U, 400U, 800U, 1600U, 3200U) },
            { eNkMAIDCapability.kNkMAIDCapability_ShutterSpeed, new NikonEnum(2, "1/30", "1/60", "1/125", "1/250", "1/500") },
            { eNkMAIDCapability.kNkMAIDCapability_Aperture, new NikonEnum(2, "2.8", "4", "5.6", "8", "11") },
            { eNkMAIDCapability.kNkMAIDCapability_ExposureComp, new NikonEnum(3, "-1", "-0.7", "-0.3", "0", "+0.3", "+0.7", "+1") },
            { eNkMAIDCapability.kNkMAIDCapability_PictureControl, new NikonEnum(0, 1U, 2U, 3U, 4U, 5U, 6U, 7U) },
            { eNkMAIDCapability.kNkMAIDCapability_FocusMode, new NikonEnum(1, 0U, 1U, 2U, 3U) },
            { eNkMAIDCapability.kNkMAIDCapability_AFModeAtLiveView, new NikonEnum(0, 0U, 1U, 2U, 4U) },
            { eNkMAIDCapability.kNkMAIDCapability_ForceAutoFocus, true },
            { eNkMAIDCapability.kNkMAIDCapability_AutoFocus, null },
            // 0 photo, 1 movie: the camera starts in movie live view.
            { eNkMAIDCapability.kNkMAIDCapability_LiveViewSelector, new NikonEnum(1, 0U, 1U) },
            { eNkMAIDCapability.kNkMAIDCapability_MovieManualSetting, false },
            { eNkMAIDCapability.kNkMAIDCapability_LiveViewExposurePreview, 0U }
        };

        private readonly object sync = new object();
        private bool liveViewEnabled;
        private int frameNumber;
        private int shotNumber;

        internal NikonDevice(string name, uint id)
        {
            Name = name;
            Id = id;
        }

        public event ImageReadyDelegate ImageReady;
        public event CaptureCompleteDelegate CaptureComplete;

        public string Name { get; private set; }
        public uint Id { get; private set; }

        public bool LiveViewEnabled
        {
            get { lock (sync) { return liveViewEnabled; } }
            set { lock (sync) { liveViewEnabled = value; } }
        }

        public bool SupportsCapability(eNkMAIDCapability capability)
        {
            lock (sync)
            {
                return capabilities.ContainsKey(capability);
            }
        }

        public eNkMAIDCapType GetCapabilityType(eNkMAIDCapability capability)
        {
            var value = Read(capability);
            if (value is NikonEnum) return eNkMAIDCapType.kNkMAIDCapType_Enum;
            if (value is bool) return eNkMAIDCapType.kNkMAIDCapType_Boolean;
            if (value is uint) return eNkMAIDCapType.kNkMAIDCapType_Unsigned;
            if (value is int) return eNkMAIDCapType.kNkMAIDCapType_Integer;
            return eNkMAIDCapType.kNkMAIDCapType_Process;
        }

        public NikonEnum GetEnum(eNkMAIDCapability capability)
        {
            return Read<NikonEnum>(capability).Copy();
        }

        public void SetEnum(eNkMAIDCapability capability, NikonEnum value)
        {
            var current = Read<NikonEnum>(capability);
            if (value == null || value.Index < 0 || value.Index >= current.Length)
            {
                throw new ArgumentOutOfRangeException("value", "Enum index out of range for " + capability + ".");
            }

            var stored = current.Copy();
            stored.Index = value.Index;
            Write(capability, stored);
        }

        public bool GetBoolean(eNkMAIDCapability capability)
        {
            return Read<bool>(capability);
        }

        public void SetBoolean(eNkMAIDCapability capability, bool value)
        {
            Read<bool>(capability);
            Write(capability, value);
        }

        public void SetUnsigned(eNkMAIDCapability capability, uint value)
        {
            Read<uint>(capability);
            Write(capability, value);
        }

        public void SetInteger(eNkMAIDCapability capability, int value)
        {
            Read<int>(capability);
            Write(capability, value);
        }

        /// <summary>
        /// Runs a command capability, such as AutoFocus.
        /// </summary>
        public void Start(eNkMAIDCapability capability)
        {
            // This stub only checks that the capability is a command and then does nothing,
            // whereas the real wrapper sends the command to the camera, so AutoFocus focuses
            // nothing here.
            if (GetCapabilityType(capability) != eNkMAIDCapType.kNkMAIDCapType_Process)
            {
                throw new InvalidOperationException(capability + " is not a command.");
            }
        }

        public NikonLiveViewImage GetLiveViewImage()
        {
            int frame;
            lock (sync)
            {
                if (!liveViewEnabled)
                {
                    throw new InvalidOperationException("Live view is not enabled.");
                }

                frame = ++frameNumber;
            }

            return new NikonLiveViewImage(SimulatedFrame.Render(frame, 640, 424, ImageFormat.Jpeg));
        }

        /// <summary>
        /// Takes one shot and delivers its files as the image-quality setting asks: the NEF first,
        /// then the JPEG, then the completion.
        /// </summary>
        public void Capture()
        {
            // Unlike the real wrapper, whose Capture only starts the shot and whose ImageReady and
            // CaptureComplete events come later from the SDK, this stub raises both events on the
            // calling thread before Capture returns.
            var quality = (uint)Read<NikonEnum>(eNkMAIDCapability.kNkMAIDCapability_CompressionLevel).Value;
            var raw = quality >= RawOnlyQuality;
            var jpeg = quality != RawOnlyQuality;
            int shot;
            lock (sync)
            {
                shot = ++shotNumber;
            }

            var imageReady = ImageReady;
            if (imageReady != null)
            {
                if (raw)
                {
                    imageReady(this, new NikonImage(NikonImageType.Raw, SimulatedFrame.Render(shot, 1200, 800, ImageFormat.Tiff), shot, jpeg));
                }

                if (jpeg)
                {
                    imageReady(this, new NikonImage(NikonImageType.Jpeg, SimulatedFrame.Render(shot, 1200, 800, ImageFormat.Jpeg), shot, raw));
                }
            }

            var captureComplete = CaptureComplete;
            if (captureComplete != null)
            {
                captureComplete(this, shot);
            }
        }

        private object Read(eNkMAIDCapability capability)
        {
            lock (sync)
            {
                object value;
                if (!capabilities.TryGetValue(capability, out value))
                {
                    throw new NotSupportedException("Capability not supported: " + capability + ".");
                }

                return value;
            }
        }

        private T Read<T>(eNkMAIDCapability capability)
        {
            var value = Read(capability);
            if (!(value is T))
            {
                throw new InvalidOperationException(capability + " is not of type " + typeof(T).Name + ".");
            }

            return (T)value;
        }

        private void Write(eNkMAIDCapability capability, object value)
        {
            lock (sync)
            {
                capabilities[capability] = value;
            }
        }
    }
}
