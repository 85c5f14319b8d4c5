using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

/// <summary>
/// Overrides only the device, formats, filter names and watermark pool size of the shared base.
/// </summary>
internal sealed class QsvBackend : HardwareBackendBase
{
    public override AVHWDeviceType DeviceType => AVHWDeviceType.AV_HWDEVICE_TYPE_QSV;
    protected override AVPixelFormat HwPixelFormat => AVPixelFormat.AV_PIX_FMT_QSV;
    /// <summary>
    /// BGRA keeps the watermark's alpha channel.
    /// </summary>
    protected override AVPixelFormat WatermarkSwFormat => AVPixelFormat.AV_PIX_FMT_BGRA;
    protected override string OverlayFilterName => "overlay_qsv";
    protected override string ScaleFilterName => "scale_qsv";

    // QSV frames are consumed by the encoder meanwhile their surfaces
    // are pinned, and a dynamic pool growth inside av_hwframe_get_buffer deadlocks on them
    protected override int WatermarkPoolSize => 1;
}
