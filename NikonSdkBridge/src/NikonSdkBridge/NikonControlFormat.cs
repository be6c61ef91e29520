namespace NikonSdkBridge
{
    /// <summary>
    /// How NikonControlCatalog.FormatValue turns a control's raw value into a label.
    /// </summary>
    internal enum NikonControlFormat
    {
        Generic,
        ExposureMode,
        MeteringMode,
        Iso,
        FocusMode,
        LiveViewAfMode,
        PictureStyle
    }
}
