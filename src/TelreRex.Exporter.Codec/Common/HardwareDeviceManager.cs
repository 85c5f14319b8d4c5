/*
 * Keeps one device context for each AVHWDeviceType in a static dictionary, guarded by a lock, so
 * that concurrent callers get the same wrapper. A wrapper that has been disposed is replaced by a
 * new device on the next request.
 */
using FFmpeg.AutoGen;
using TelreRex.Exporter.Codec.Exceptions;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

/// <summary>
/// The hardware devices the decoders, filters and encoders share: one device context per type, kept for reuse.
/// </summary>
public static class HardwareDeviceManager
{
    private static readonly Dictionary<AVHWDeviceType, BufferRefWrapper> Devices = [];
    private static readonly Lock DevicesLock = new();

    public static bool UseNvidia { get; set; } = true;

    public static bool UseIntel { get; set; } = true;

    public static unsafe BufferRefWrapper GetOrCreateDeviceContext(AVHWDeviceType type)
    {
        using (DevicesLock.EnterScope())
        {
            if (Devices.TryGetValue(type, out var device) && !device.IsDisposed)
                return device;

            AVBufferRef* context = null;
            var result = av_hwdevice_ctx_create(&context, type, null, null, 0);
            // Nothing is cached on failure, so the next call tries again.
            if (result < 0)
                throw new FFmpegException($"Failed to create the {av_hwdevice_get_type_name(type)} device", result);

            device = new BufferRefWrapper(context);
            Devices[type] = device;
            return device;
        }
    }
}
