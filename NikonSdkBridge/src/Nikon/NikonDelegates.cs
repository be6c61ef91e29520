/*
 * Declares the callback signatures used between the Nikon wrapper types. The public ones describe
 * events raised to callers: a capability change, capture completion, a delivered image, and a
 * device added to or removed from a manager. Each internal Get* delegate reads one capability as a
 * single typed value. The Internal* delegates carry raw data, event, progress and UI-request
 * callbacks together with the sending NikonObject.
 */
using System;

namespace Nikon
{
    public delegate void CapabilityChangedDelegate(NikonDevice sender, eNkMAIDCapability capability);
    public delegate void CaptureCompleteDelegate(NikonDevice sender, int data);
    public delegate void DeviceAddedDelegate(NikonManager sender, NikonDevice device);
    public delegate void DeviceRemovedDelegate(NikonManager sender, NikonDevice device);
    internal delegate NikonArrayWithData GetArrayWithDataDelegate(eNkMAIDCapability capability);
    internal delegate bool GetBooleanDelegate(eNkMAIDCapability cap);
    internal delegate DateTime GetDateTimeDelegate(eNkMAIDCapability cap);
    internal delegate NikonEnumWithData GetEnumWithDataDelegate(eNkMAIDCapability cap);
    internal delegate double GetFloatDelegate(eNkMAIDCapability cap);
    internal delegate int GetIntegerDelegate(eNkMAIDCapability cap);
    internal delegate NkMAIDPoint GetPointDelegate(eNkMAIDCapability cap);
    internal delegate NkMAIDRange GetRangeDelegate(eNkMAIDCapability cap);
    internal delegate NkMAIDRect GetRectDelegate(eNkMAIDCapability cap);
    internal delegate NkMAIDSize GetSizeDelegate(eNkMAIDCapability cap);
    internal delegate string GetStringDelegate(eNkMAIDCapability cap);
    internal delegate uint GetUnsignedDelegate(eNkMAIDCapability cap);
    public delegate void ImageReadyDelegate(NikonDevice sender, NikonImage image);
    /// <summary>
    /// In these three data callbacks the data argument is a native pointer, paired with the info
    /// struct that describes what it points at.
    /// </summary>
    internal delegate void InternalDataFileDelegate(NikonObject sender, NkMAIDFileInfo fileInfo, IntPtr data);
    internal delegate void InternalDataImageDelegate(NikonObject sender, NkMAIDImageInfo imageInfo, IntPtr data);
    internal delegate void InternalDataSoundDelegate(NikonObject sender, NkMAIDSoundInfo soundInfo, IntPtr data);
    internal delegate void InternalEventDelegate(NikonObject sender, IntPtr refClient, eNkMAIDEvent ulEvent, IntPtr data);
    internal delegate void InternalProgressDelegate(NikonObject sender, eNkMAIDCommand ulCommand, uint ulParam, IntPtr refComplete, uint ulDone, uint ulTotal);
    internal delegate void InternalUIRequestDelegate(NikonObject sender, IntPtr refProc, IntPtr pUIRequest);
}
