/*
 * Sets up the shared hardware filter path for CUDA: frames stay in CUDA memory, the watermark is
 * uploaded as YUVA420P and composed with overlay_cuda.
 */
using FFmpeg.AutoGen;

namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

internal sealed class CudaBackend : HardwareBackendBase
{
    public override AVHWDeviceType DeviceType => AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA;
    protected override AVPixelFormat HwPixelFormat => AVPixelFormat.AV_PIX_FMT_CUDA;
    protected override AVPixelFormat WatermarkSwFormat => AVPixelFormat.AV_PIX_FMT_YUVA420P;
    protected override string OverlayFilterName => "overlay_cuda";
    protected override string ScaleFilterName => "scale_cuda";
}
