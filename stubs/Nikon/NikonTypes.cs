// Stand-in for the rest of the Nikon SDK's C# wrapper (namespace Nikon) beside src/Nikon: the value types,
// capability enums and image types that the bridge uses. No registry serves the wrapper; see README.
using System;

namespace Nikon
{
    /// <summary>
    /// Base of the wrapper's objects that native callbacks name as their sender.
    /// </summary>
    public class NikonObject
    {
    }

    /// <summary>
    /// An enum capability: a list of values and the index of the one selected.
    /// </summary>
    public class NikonEnum
    {
        private readonly object[] values;

        internal NikonEnum(int index, params object[] values)
        {
            this.values = values;
            Index = index;
        }

        public int Length { get { return values.Length; } }
        public int Index { get; set; }
        public object Value { get { return values[Index]; } }

        public object GetEnumValueByIndex(int index)
        {
            return values[index];
        }

        internal NikonEnum Copy()
        {
            return new NikonEnum(Index, values);
        }
    }

    public enum NikonImageType
    {
        Jpeg,
        Raw
    }

    /// <summary>
    /// One file of a shot, as the camera delivers it through ImageReady.
    /// </summary>
    public class NikonImage
    {
        internal NikonImage(NikonImageType type, byte[] buffer, int number, bool isFragmentOfRawPlusJpeg)
        {
            Type = type;
            Buffer = buffer;
            Number = number;
            IsFragmentOfRawPlusJpeg = isFragmentOfRawPlusJpeg;
        }

        public NikonImageType Type { get; private set; }
        public byte[] Buffer { get; private set; }
        public int Number { get; private set; }
        public bool IsFragmentOfRawPlusJpeg { get; private set; }
    }

    public class NikonLiveViewImage
    {
        internal NikonLiveViewImage(byte[] jpegBuffer)
        {
            JpegBuffer = jpegBuffer;
        }

        public byte[] JpegBuffer { get; private set; }
    }

    public enum eNkMAIDCapType
    {
        kNkMAIDCapType_Process,
        kNkMAIDCapType_Integer,
        kNkMAIDCapType_Unsigned,
        kNkMAIDCapType_Boolean,
        kNkMAIDCapType_Enum
    }

    public enum eNkMAIDCapability
    {
        kNkMAIDCapability_ExposureMode,
        kNkMAIDCapability_QualityModeNew,
        kNkMAIDCapability_CompressionLevel,
        kNkMAIDCapability_DriveMode,
        kNkMAIDCapability_LiveViewDriveMode,
        kNkMAIDCapability_MeteringMode,
        kNkMAIDCapability_ISOControlSensitivity,
        kNkMAIDCapability_Sensitivity,
        kNkMAIDCapability_ShutterSpeed,
        kNkMAIDCapability_Aperture,
        kNkMAIDCapability_ExposureComp,
        kNkMAIDCapability_PictureControl,
        kNkMAIDCapability_ImageSetting,
        kNkMAIDCapability_FocusMode,
        kNkMAIDCapability_AFModeAtLiveView,
        kNkMAIDCapability_LiveViewAF,
        kNkMAIDCapability_AutoFocus,
        kNkMAIDCapability_ForceAutoFocus,
        kNkMAIDCapability_LiveViewSelector,
        kNkMAIDCapability_MovieManualSetting,
        kNkMAIDCapability_LiveViewExposurePreview
    }

    // Named by the wrapper's delegate signatures and NikonArray; nothing in the bridge reads them.
    public enum eNkMAIDEvent
    {
    }

    public enum eNkMAIDCommand
    {
    }

    public struct NkMAIDArray
    {
        public IntPtr pData;
    }

    public struct NkMAIDPoint
    {
    }

    public struct NkMAIDRange
    {
    }

    public struct NkMAIDRect
    {
    }

    public struct NkMAIDSize
    {
    }

    public struct NkMAIDFileInfo
    {
    }

    public struct NkMAIDImageInfo
    {
    }

    public struct NkMAIDSoundInfo
    {
    }

    public class NikonArrayWithData
    {
    }

    public class NikonEnumWithData
    {
    }
}
