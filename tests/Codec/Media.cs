/*
 * Builds inputs for the codec tests with the ffmpeg command and the FFmpeg.AutoGen bindings, and
 * wires blocks into pipelines. Run and Make call the command and return its stdout or the bytes of
 * its output file. H264, Jpegs and AccessUnits turn generated streams into byte arrays of one
 * frame each. Packet and VideoPackets wrap those arrays in MediaPackets set one 25 fps frame
 * apart. PacketSource and PacketSink sit around a block, so TransformAsync can collect what it
 * pushes once every source has flushed.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Tests.Codec;

// Inputs made by the ffmpeg command, split into packets, and outputs read back by it.
internal static class Media
{
    /// <summary>
    /// 400,000 ticks, one frame at 25 fps.
    /// </summary>
    public const long FrameTicks = TimeSpan.TicksPerSecond / 25;

    /// <summary>
    /// Runs when the test module loads, before any FFmpeg.AutoGen call loads the native libraries
    /// from this path.
    /// </summary>
    [ModuleInitializer]
    internal static void UseInstalledFfmpeg() => ffmpeg.RootPath = "/usr/local/lib";

    public static ILoggerFactory Logs => NullLoggerFactory.Instance;

    public static string Run(params string[] args)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
        // -v error leaves only errors on stderr, and -y overwrites the temp output without asking.
        foreach (var arg in new[] { "-v", "error", "-y" }.Concat(args))
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // stdout is read asynchronously while stderr is read to its end, so neither pipe can fill
        // and stall ffmpeg.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"ffmpeg {string.Join(' ', args)}: {errors}");
        return output.Result;
    }

    public static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), $"telrerex-{Guid.NewGuid():N}.{extension}");

    // Runs ffmpeg with the output file last and returns that file's bytes.
    public static byte[] Make(string extension, params string[] args)
    {
        var file = TempFile(extension);
        Run([.. args, file]);
        var bytes = File.ReadAllBytes(file);
        File.Delete(file);
        return bytes;
    }

    /// <summary>
    /// Extra options come after the input, so they apply to the output. There are no B-frames, a
    /// GOP of 25 gives an IDR each second, and aud=1 writes the delimiters that AccessUnits splits
    /// on.
    /// </summary>
    public static byte[] H264(string size, double seconds, params string[] extra) =>
        Make("h264", ["-f", "lavfi", "-i", $"testsrc=size={size}:rate=25:duration={seconds}", .. extra, "-c:v", "libx264", "-bf", "0",
            "-g", "25", "-x264-params", "aud=1", "-pix_fmt", "yuv420p", "-f", "h264"]);

    public static SourceParameter Source(AVCodecID codec) =>
        new("camera", new FrameParameter(320, 240, AVPixelFormat.AV_PIX_FMT_YUV420P), codec, null, AVCodecID.AV_CODEC_ID_NONE, 25);

    // One second of JPEG frames, split at their start of image markers.
    public static List<byte[]> Jpegs(string size)
    {
        var mjpeg = Make("mjpeg", "-f", "lavfi", "-i", $"testsrc=size={size}:rate=25:duration=1", "-c:v", "mjpeg", "-f", "mjpeg");
        // A start is FF D8 followed by FF. The range stops two bytes short of the end so i + 2
        // stays in bounds, and the file length is appended as the last end.
        var starts = Enumerable.Range(0, mjpeg.Length - 2).Where(i => mjpeg[i] == 0xFF && mjpeg[i + 1] == 0xD8 && mjpeg[i + 2] == 0xFF).Append(mjpeg.Length).ToList();
        return starts.Zip(starts.Skip(1), (start, end) => mjpeg[start..end]).ToList();
    }

    // Access units of an Annex B stream made with access unit delimiters, split at each delimiter.
    public static List<byte[]> AccessUnits(byte[] annexB, bool hevc = false)
    {
        var starts = new List<int>();
        for (int i = 0; i + 4 < annexB.Length; i++)
        {
            if (annexB[i] != 0 || annexB[i + 1] != 0 || annexB[i + 2] != 1)
                continue;
            // The NAL type is bits 1 to 6 of the first header byte in HEVC and the low 5 bits in
            // H.264; 35 and 9 are the two access unit delimiter types.
            int type = hevc ? (annexB[i + 3] >> 1) & 0x3F : annexB[i + 3] & 0x1F;
            if (type == (hevc ? 35 : 9))
                starts.Add(i > 0 && annexB[i - 1] == 0 ? i - 1 : i);
        }

        // Each unit runs to the next delimiter or to the end of the stream; bytes before the first
        // delimiter are dropped.
        return starts.Select((start, n) => annexB[start..(n + 1 < starts.Count ? starts[n + 1] : annexB.Length)]).ToList();
    }

    public static unsafe MediaPacket Packet(byte[] data, AVMediaType type, long ticks, long durationTicks = FrameTicks)
    {
        var packet = MediaPacket.AllocateEmpty();
        // av_new_packet allocates a payload of the data's size, which the copy then fills.
        ffmpeg.av_new_packet(packet, data.Length);
        Marshal.Copy(data, 0, (IntPtr)packet.Pointer->data, data.Length);
        packet.MediaType = type;
        packet.Timestamp = ticks;
        packet.DecompressionTimestamp = ticks;
        packet.Duration = durationTicks;
        return packet;
    }

    public static List<MediaPacket> VideoPackets(IEnumerable<byte[]> units, CodecType codec, long startTicks = 0, Func<byte[], bool>? isKey = null) =>
        units.Select((unit, i) =>
        {
            var packet = Packet(unit, AVMediaType.AVMEDIA_TYPE_VIDEO, startTicks + i * FrameTicks);
            packet.VideoCodecType = codec;
            // With no isKey, every packet is a key packet.
            packet.IsKeyPacket = isKey?.Invoke(unit) ?? true;
            return packet;
        }).ToList();

    /// <summary>
    /// True when any NAL unit in the access unit has type 5, an IDR slice.
    /// </summary>
    public static bool IsH264Idr(byte[] unit) => Enumerable.Range(0, unit.Length - 3)
        .Any(i => unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1 && (unit[i + 3] & 0x1F) == 5);

    // An encoder's extradata for an H.264 access unit: its parameter sets, the unit up to its first slice.
    public static byte[] H264Headers(byte[] unit)
    {
        // Finds the first slice NAL, of type 1 or 5. The search starts at index 1, so slice - 1
        // below is always in range.
        var slice = Enumerable.Range(1, unit.Length - 4).First(i => unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1 && (unit[i + 3] & 0x1F) is 1 or 5);
        // Cuts before the slice's start code, leading zero included when it is 4 bytes long. What
        // is left is the delimiter and the parameter sets ahead of the slice.
        return unit[..(unit[slice - 1] == 0 ? slice - 1 : slice)];
    }

    public static unsafe byte[] Bytes(MediaPacket packet) => new Span<byte>(packet.Pointer->data, packet.Pointer->size).ToArray();

    // Runs the block between a source of the packets and a sink that keeps what the block pushes.
    public static async Task<List<MediaPacket>> TransformAsync(TransformBlockBase<MediaPacket, MediaPacket> block, IReadOnlyList<MediaPacket> packets,
        AVMediaType flush)
    {
        var sink = new PacketSink();
        using var pipeline = new Pipeline().Connect(new PacketSource(packets, [flush]), block).Connect(block, sink);
        await pipeline.RunAsync(CancellationToken.None);
        return sink.Packets;
    }

    // Decodes a stream file to 8-bit luma frames of the given size.
    public static List<byte[]> DecodeLuma(byte[] stream, string extension, int width, int height)
    {
        var input = TempFile(extension);
        File.WriteAllBytes(input, stream);
        // passthrough outputs each decoded frame once, with none dropped or repeated; -s scales to
        // the size given.
        var raw = Make("gray", "-i", input, "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", "gray", "-s", $"{width}x{height}");
        File.Delete(input);
        // Each width * height bytes is one 8-bit frame.
        return raw.Chunk(width * height).ToList();
    }
}

// Sends its packets, then one flush packet of each given media type.
internal sealed class PacketSource(IReadOnlyList<MediaPacket> packets, AVMediaType[] flushes) : SourceBlockBase<MediaPacket>(NullLogger.Instance)
{
    protected override async Task ProcessAsync(CancellationToken cancellationToken)
    {
        foreach (var packet in packets)
            await PushToOutputAsync(packet, cancellationToken);

        foreach (var type in flushes)
        {
            var flush = MediaPacket.CreateFlushPacket(0);
            flush.MediaType = type;
            await PushToOutputAsync(flush, cancellationToken);
        }
    }
}

// Keeps what it is sent until every source has flushed.
internal sealed class PacketSink() : PushBlockBase<MediaPacket>(NullLogger.Instance)
{
    public List<MediaPacket> Packets { get; } = [];
    public override int Progress => 0;
    public override IUploadSessionResult Result { get; protected set; }

    protected override async Task ProcessAsync(CancellationToken cancellationToken)
    {
        // Stops once a flush has come from each connected source, or when the input ends with
        // null; flush packets are not kept.
        for (int flushes = 0; flushes < SourceCount;)
        {
            var packet = await GetNextInputAsync(cancellationToken);
            if (packet is null)
                return;
            if (packet.IsFlush)
                flushes++;
            else
                Packets.Add(packet);
        }
    }
}
