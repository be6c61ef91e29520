// Stand-in for Canon's EDSDK (the EDSDKLib.EDSDK declarations and the native library behind them) and for
// one attached camera: a property store with allowed values, live view frames and shots drawn on the spot
// (stubs/SimulatedFrame.cs), and file transfer to the host. Only what the bridge calls; codes and ids are
// this stand-in's own. See README.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using CameraStubs;

namespace EDSDKLib
{
    public static class EDSDK
    {
        public const uint EDS_ERR_OK = 0x00;
        public const uint EDS_ERR_INVALID_HANDLE = 0x01;
        public const uint EDS_ERR_INVALID_PARAMETER = 0x02;
        public const uint EDS_ERR_NOT_SUPPORTED = 0x03;
        public const uint EDS_ERR_PROPERTIES_UNAVAILABLE = 0x04;
        public const uint EDS_ERR_DEVICE_BUSY = 0x05;
        public const uint EDS_ERR_OBJECT_NOTREADY = 0x06;
        public const uint EDS_ERR_SESSION_NOT_OPEN = 0x07;
        public const uint EDS_ERR_SDK_NOT_INITIALIZED = 0x08;

        public const uint PropID_AEMode = 0x01;
        public const uint PropID_ImageQuality = 0x02;
        public const uint PropID_DriveMode = 0x03;
        public const uint PropID_MeteringMode = 0x04;
        public const uint PropID_ISOSpeed = 0x05;
        public const uint PropID_Tv = 0x06;
        public const uint PropID_Av = 0x07;
        public const uint PropID_ExposureCompensation = 0x08;
        public const uint PropID_PictureStyle = 0x09;
        public const uint PropID_AFMode = 0x0A;
        public const uint PropID_Evf_AFMode = 0x0B;
        public const uint PropID_Evf_Mode = 0x0C;
        public const uint PropID_Evf_OutputDevice = 0x0D;
        public const uint PropID_Evf_Zoom = 0x0E;
        public const uint PropID_SaveTo = 0x0F;

        // Bits of PropID_Evf_OutputDevice; SaveTo is 1 camera, 2 host, 3 both.
        private const uint EvfOutputDevice_TFT = 1;
        public const uint EvfOutputDevice_PC = 2;
        private const uint SaveTo_Host = 2;

        public const uint CameraCommand_TakePicture = 0x01;
        public const uint CameraCommand_ExtendShutDownTimer = 0x02;
        public const uint CameraCommand_PressShutterButton = 0x03;
        public const uint CameraCommand_DoEvfAf = 0x04;
        public const uint CameraCommand_DriveLensEvf = 0x05;
        // PressShutterButton's parameter for a full press.
        private const int ShutterButton_Completely = 3;

        public const uint PropertyEvent_All = 0x100;
        public const uint ObjectEvent_All = 0x200;
        public const uint ObjectEvent_DirItemRequestTransfer = 0x201;
        public const uint ObjectEvent_DirItemRequestTransferDT = 0x202;
        public const uint StateEvent_All = 0x300;

        // The image type of a quality code's primary image (bits 20-23) that makes the shot RAW + JPEG.
        private const int RawImageType = 6;

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);
        public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext);
        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);

        public enum EdsFileCreateDisposition
        {
            CreateAlways
        }

        public enum EdsAccess
        {
            ReadWrite
        }

        public struct EdsDeviceInfo
        {
            public string szPortName;
            public string szDeviceDescription;
        }

        public struct EdsPropertyDesc
        {
            public int NumElements;
            public int[] PropDesc;
        }

        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        public struct EdsDirectoryItemInfo
        {
            public ulong Size;
            public string szFileName;
        }

        private class EdsRef
        {
            public int Count = 1;

            public virtual void Free()
            {
            }
        }

        private sealed class CameraListRef : EdsRef
        {
        }

        private sealed class CameraRef : EdsRef
        {
        }

        private sealed class MemoryStreamRef : EdsRef
        {
            public IntPtr Buffer;
            public int Capacity;
            public int Length;

            public override void Free()
            {
                Marshal.FreeHGlobal(Buffer);
            }
        }

        private sealed class FileStreamRef : EdsRef
        {
            public FileStream Stream;

            public override void Free()
            {
                Stream.Dispose();
            }
        }

        private sealed class EvfImageRef : EdsRef
        {
            public MemoryStreamRef Stream;
        }

        private sealed class DirItemRef : EdsRef
        {
            public string FileName;
            public byte[] Data;
        }

        /// <summary>
        /// The simulated camera: current values, and for each property the values it accepts (an empty
        /// list accepts any).
        /// </summary>
        private sealed class Camera
        {
            public readonly Dictionary<uint, uint> Values = new Dictionary<uint, uint>();
            public readonly Dictionary<uint, int[]> Allowed = new Dictionary<uint, int[]>();
            public bool SessionOpen;
            public EdsObjectEventHandler ObjectHandler;
            public IntPtr ObjectContext;
            public int FrameNumber;
            public int FileNumber;

            public void Add(uint propertyId, int current, params int[] allowed)
            {
                Values[propertyId] = unchecked((uint)current);
                Allowed[propertyId] = allowed;
            }
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<IntPtr, EdsRef> Refs = new Dictionary<IntPtr, EdsRef>();
        private static int lastHandle;
        private static Camera camera;

        public static uint EdsInitializeSDK()
        {
            lock (Sync)
            {
                camera = new Camera();
                camera.Add(PropID_AEMode, 0, 0, 1, 2, 3, 4);
                camera.Add(PropID_ImageQuality, 0x0013FF0F, 0x0013FF0F, 0x0012FF0F, 0x0113FF0F, 0x0213FF0F, 0x00640013);
                camera.Add(PropID_DriveMode, 0x00, 0x00, 0x01, 0x10, 0x11);
                camera.Add(PropID_MeteringMode, 3, 1, 3, 4, 5);
                camera.Add(PropID_ISOSpeed, 0x48, 0x00, 0x48, 0x50, 0x58, 0x60, 0x68, 0x70);
                camera.Add(PropID_Tv, 0x70, 0x60, 0x68, 0x6D, 0x70, 0x78, 0x80);
                camera.Add(PropID_Av, 0x30, 0x20, 0x28, 0x30, 0x38, 0x40);
                camera.Add(PropID_ExposureCompensation, 0x00, 0xF8, 0xFB, 0xFD, 0x00, 0x03, 0x05, 0x08);
                camera.Add(PropID_PictureStyle, 0x81, 0x81, 0x82, 0x83, 0x84, 0x85, 0x86);
                camera.Add(PropID_AFMode, 0, 0, 1, 2, 3);
                camera.Add(PropID_Evf_AFMode, 1, 0, 1, 2);
                camera.Add(PropID_Evf_Mode, 0, 0, 1);
                camera.Add(PropID_Evf_OutputDevice, (int)EvfOutputDevice_TFT);
                camera.Add(PropID_Evf_Zoom, 1, 1, 5, 10);
                camera.Add(PropID_SaveTo, 1, 1, 2, 3);
                return EDS_ERR_OK;
            }
        }

        public static uint EdsTerminateSDK()
        {
            lock (Sync)
            {
                foreach (var reference in Refs.Values)
                {
                    reference.Free();
                }

                Refs.Clear();
                camera = null;
                return EDS_ERR_OK;
            }
        }

        public static uint EdsRetain(IntPtr inRef)
        {
            lock (Sync)
            {
                EdsRef reference;
                return Refs.TryGetValue(inRef, out reference) ? (uint)++reference.Count : 0U;
            }
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            lock (Sync)
            {
                EdsRef reference;
                if (!Refs.TryGetValue(inRef, out reference))
                {
                    return 0U;
                }

                if (--reference.Count == 0)
                {
                    Refs.Remove(inRef);
                    reference.Free();
                }

                return (uint)reference.Count;
            }
        }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            outCameraListRef = camera == null ? IntPtr.Zero : NewRef(new CameraListRef());
            return camera == null ? EDS_ERR_SDK_NOT_INITIALIZED : EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            // Reports exactly one camera for any valid list handle, where the real SDK counts the
            // cameras actually connected and gives zero when none is.
            outCount = Get<CameraListRef>(inRef) == null ? 0 : 1;
            return outCount == 0 ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            outRef = Get<CameraListRef>(inRef) != null && inIndex == 0 ? NewRef(new CameraRef()) : IntPtr.Zero;
            return outRef == IntPtr.Zero ? EDS_ERR_INVALID_PARAMETER : EDS_ERR_OK;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            // The description and port name are fixed text and are filled in even for an invalid
            // handle; the real SDK reports the connected camera's own details.
            outDeviceInfo = new EdsDeviceInfo { szDeviceDescription = "Canon EOS (simulated)", szPortName = "usb:simulated" };
            return CameraOf(inCameraRef, false) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            return SetSessionOpen(inCameraRef, true);
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            return SetSessionOpen(inCameraRef, false);
        }

        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            var target = CameraOf(inCameraRef, false);
            if (target == null) return EDS_ERR_INVALID_HANDLE;
            target.ObjectHandler = inObjectEventHandler;
            target.ObjectContext = inContext;
            return EDS_ERR_OK;
        }

        // This camera raises no property or state events, so those handlers are accepted and not kept.
        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            return CameraOf(inCameraRef, false) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            return CameraOf(inCameraRef, false) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
        {
            outPropertyData = 0;
            var target = CameraOf(inRef, true);
            if (target == null) return EDS_ERR_SESSION_NOT_OPEN;
            lock (Sync)
            {
                return target.Values.TryGetValue(inPropertyID, out outPropertyData) ? EDS_ERR_OK : EDS_ERR_PROPERTIES_UNAVAILABLE;
            }
        }

        public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
        {
            outPropertyDesc = default(EdsPropertyDesc);
            var target = CameraOf(inRef, true);
            if (target == null) return EDS_ERR_SESSION_NOT_OPEN;
            int[] allowed;
            lock (Sync)
            {
                if (!target.Allowed.TryGetValue(inPropertyID, out allowed)) return EDS_ERR_PROPERTIES_UNAVAILABLE;
            }

            outPropertyDesc = new EdsPropertyDesc { NumElements = allowed.Length, PropDesc = (int[])allowed.Clone() };
            return EDS_ERR_OK;
        }

        /// <summary>
        /// Writes a property as the camera does: a value outside the property's allowed list is refused.
        /// </summary>
        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            var target = CameraOf(inRef, true);
            if (target == null) return EDS_ERR_SESSION_NOT_OPEN;
            var value = unchecked((uint)Convert.ToInt64(inPropertyData));
            lock (Sync)
            {
                int[] allowed;
                if (!target.Allowed.TryGetValue(inPropertyID, out allowed)) return EDS_ERR_PROPERTIES_UNAVAILABLE;
                if (allowed.Length > 0 && Array.IndexOf(allowed, unchecked((int)value)) < 0) return EDS_ERR_INVALID_PARAMETER;
                target.Values[inPropertyID] = value;
                return EDS_ERR_OK;
            }
        }

        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            // The capacity argument is ignored; in the real SDK it tells the camera how much space
            // the host has for shots saved there.
            return CameraOf(inCameraRef, true) == null ? EDS_ERR_SESSION_NOT_OPEN : EDS_ERR_OK;
        }

        /// <summary>
        /// A shot (TakePicture, or a full press of the shutter button) saved to the host makes the object
        /// handler receive a transfer request for each of its files.
        /// </summary>
        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            var target = CameraOf(inCameraRef, true);
            if (target == null) return EDS_ERR_SESSION_NOT_OPEN;
            switch (inCommand)
            {
                case CameraCommand_TakePicture:
                    TakePicture(target);
                    return EDS_ERR_OK;
                case CameraCommand_PressShutterButton:
                    // Any parameter other than a full press does nothing here; on a real camera a
                    // half press starts autofocus and metering.
                    if (inParam == ShutterButton_Completely) TakePicture(target);
                    return EDS_ERR_OK;
                // These return success without focusing, driving the lens or changing the shutdown
                // timer, all of which the real commands do.
                case CameraCommand_DoEvfAf:
                case CameraCommand_DriveLensEvf:
                case CameraCommand_ExtendShutDownTimer:
                    return EDS_ERR_OK;
                default:
                    return EDS_ERR_NOT_SUPPORTED;
            }
        }

        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
        {
            var stream = new MemoryStreamRef { Capacity = (int)inBufferSize, Buffer = Marshal.AllocHGlobal((int)inBufferSize) };
            outStream = NewRef(stream);
            return EDS_ERR_OK;
        }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            var stream = Get<MemoryStreamRef>(inStreamRef);
            outEvfImageRef = stream == null ? IntPtr.Zero : NewRef(new EvfImageRef { Stream = stream });
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        /// <summary>
        /// Draws the next live view frame into the image's stream, while the camera is in EVF mode with
        /// its output routed to the PC.
        /// </summary>
        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            var target = CameraOf(inCameraRef, true);
            var image = Get<EvfImageRef>(inEvfImageRef);
            if (target == null || image == null) return EDS_ERR_INVALID_HANDLE;
            int frame;
            lock (Sync)
            {
                if (target.Values[PropID_Evf_Mode] == 0 || (target.Values[PropID_Evf_OutputDevice] & EvfOutputDevice_PC) == 0)
                {
                    return EDS_ERR_OBJECT_NOTREADY;
                }

                frame = ++target.FrameNumber;
            }

            // Frames are drawn at a fixed 640x424 size rather than taken from the camera's sensor.
            var jpeg = SimulatedFrame.Render(frame, 640, 424, ImageFormat.Jpeg);
            var stream = image.Stream;
            if (jpeg.Length > stream.Capacity)
            {
                stream.Buffer = Marshal.ReAllocHGlobal(stream.Buffer, (IntPtr)jpeg.Length);
                stream.Capacity = jpeg.Length;
            }

            Marshal.Copy(jpeg, 0, stream.Buffer, jpeg.Length);
            stream.Length = jpeg.Length;
            return EDS_ERR_OK;
        }

        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
        {
            var stream = Get<MemoryStreamRef>(inStreamRef);
            outPointer = stream == null ? IntPtr.Zero : stream.Buffer;
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
        {
            var stream = Get<MemoryStreamRef>(inStreamRef);
            outLength = stream == null ? 0UL : (ulong)stream.Length;
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            var item = Get<DirItemRef>(inDirItemRef);
            outDirItemInfo = item == null ? default(EdsDirectoryItemInfo) : new EdsDirectoryItemInfo { Size = (ulong)item.Data.Length, szFileName = item.FileName };
            return item == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out IntPtr outStream)
        {
            outStream = IntPtr.Zero;
            try
            {
                outStream = NewRef(new FileStreamRef { Stream = new FileStream(inFileName, FileMode.Create, FileAccess.ReadWrite) });
                return EDS_ERR_OK;
            }
            catch (IOException)
            {
                return EDS_ERR_INVALID_PARAMETER;
            }
            catch (UnauthorizedAccessException)
            {
                return EDS_ERR_INVALID_PARAMETER;
            }
        }

        public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream)
        {
            var item = Get<DirItemRef>(inDirItemRef);
            var file = Get<FileStreamRef>(outStream);
            if (item == null || file == null) return EDS_ERR_INVALID_HANDLE;
            file.Stream.Write(item.Data, 0, (int)Math.Min(inReadSize, (ulong)item.Data.Length));
            file.Stream.Flush();
            return EDS_ERR_OK;
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            // Complete and cancel only check the handle here; in the real SDK they tell the camera
            // that the transfer has finished or has been abandoned.
            return Get<DirItemRef>(inDirItemRef) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsDownloadCancel(IntPtr inDirItemRef)
        {
            return Get<DirItemRef>(inDirItemRef) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        /// <summary>
        /// Files reach the host only when SaveTo includes it: IMG_nnnn.JPG, with IMG_nnnn.CR2 before it
        /// when the image quality is RAW + JPEG. The camera holds each item's reference only during the call.
        /// </summary>
        private static void TakePicture(Camera target)
        {
            uint quality;
            int number;
            lock (Sync)
            {
                if ((target.Values[PropID_SaveTo] & SaveTo_Host) == 0 || target.ObjectHandler == null) return;
                quality = target.Values[PropID_ImageQuality];
                number = ++target.FileNumber;
            }

            var name = string.Format("IMG_{0:0000}", number);
            var files = new List<DirItemRef>();
            if (((quality >> 20) & 0xF) == RawImageType)
            {
                // The .CR2 item holds a TIFF rendering, not the Canon raw file that a real camera
                // sends.
                files.Add(new DirItemRef { FileName = name + ".CR2", Data = SimulatedFrame.Render(number, 1200, 800, ImageFormat.Tiff) });
            }

            files.Add(new DirItemRef { FileName = name + ".JPG", Data = SimulatedFrame.Render(number, 1200, 800, ImageFormat.Jpeg) });
            foreach (var file in files)
            {
                var handle = NewRef(file);
                target.ObjectHandler(ObjectEvent_DirItemRequestTransfer, handle, target.ObjectContext);
                EdsRelease(handle);
            }
        }

        private static uint SetSessionOpen(IntPtr inCameraRef, bool open)
        {
            var target = CameraOf(inCameraRef, false);
            if (target == null) return EDS_ERR_INVALID_HANDLE;
            target.SessionOpen = open;
            return EDS_ERR_OK;
        }

        private static IntPtr NewRef(EdsRef reference)
        {
            lock (Sync)
            {
                var handle = new IntPtr(++lastHandle);
                Refs[handle] = reference;
                return handle;
            }
        }

        private static T Get<T>(IntPtr handle) where T : EdsRef
        {
            lock (Sync)
            {
                EdsRef reference;
                return Refs.TryGetValue(handle, out reference) ? reference as T : null;
            }
        }

        private static Camera CameraOf(IntPtr inCameraRef, bool sessionRequired)
        {
            var target = Get<CameraRef>(inCameraRef) == null ? null : camera;
            return target == null || (sessionRequired && !target.SessionOpen) ? null : target;
        }
    }
}
