/*
 * Opens the file in the constructor, picks its best video, audio and mov_text subtitle streams,
 * and fills Parameters and Duration from them. ProcessAsync then calls ReadNext until the end of
 * the file or cancellation and pushes every packet it returns. After that it sends the flush
 * packets listed in Feeds. ReadNext runs H.264 and HEVC video through the bitstream filter.
 * ToMediaPacket moves the data into a MediaPacket and rebases its timestamps on _start, which the
 * first packet of any stream sets. Dispose frees the filter and the format context, and the
 * constructor calls it itself when it fails.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Exporter.Codec;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.Models;
using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Example;

/// <summary>
/// Reads a media file's packets with libavformat into MediaPackets: video in Annex B, timestamps in ticks
/// from the first packet; at the end one flush packet for each media type it feeds.
/// </summary>
internal sealed class FileSource : SourceBlockBase<MediaPacket>
{
    /// <summary>
    /// A time base of 1/10,000,000 s, so rescaled timestamps count TimeSpan ticks: a pts of 90000
    /// in a 1/90000 stream becomes 10,000,000, one second.
    /// </summary>
    private static readonly AVRational Ticks = new() { num = 1, den = (int)TimeSpan.TicksPerSecond };

    private unsafe AVFormatContext* _format;
    private unsafe AVBSFContext* _annexB;
    /// <summary>
    /// Stream indexes; av_find_best_stream returns a negative error when it finds no stream, so a
    /// negative value means the stream is absent.
    /// </summary>
    private readonly int _video, _audio, _subtitle;
    /// <summary>
    /// Null until the first packet; after that it holds the tick timestamp that every later packet
    /// is shifted by.
    /// </summary>
    private long? _start;

    public unsafe FileSource(string path) : base(NullLogger.Instance)
    {
        // A local, because avformat_open_input writes the context through its address, and a field
        // of a movable object gives no address without pinning.
        AVFormatContext* format = null;
        FfmpegUtils.ThrowIfError(ffmpeg.avformat_open_input(&format, path, null, null), $"Cannot open {path}");
        _format = format;
        try
        {
            FfmpegUtils.ThrowIfError(ffmpeg.avformat_find_stream_info(_format, null), "Cannot read the streams");
            _video = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            _audio = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
            _subtitle = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_SUBTITLE, -1, -1, null, 0);
            // Only mov_text subtitles are kept; any other subtitle codec counts as absent, and
            // ReadNext drops its packets.
            if (_subtitle >= 0 && _format->streams[_subtitle]->codecpar->codec_id != AVCodecID.AV_CODEC_ID_MOV_TEXT)
                _subtitle = -1;
            if (_video < 0)
                throw new InvalidOperationException($"{path} has no video");

            var video = _format->streams[_video];
            // Only H.264 and HEVC get a filter; other codecs pass their packets unchanged, with
            // _annexB left null.
            var filter = video->codecpar->codec_id switch
            {
                AVCodecID.AV_CODEC_ID_H264 => "h264_mp4toannexb",
                AVCodecID.AV_CODEC_ID_HEVC => "hevc_mp4toannexb",
                _ => null,
            };
            if (filter != null)
            {
                AVBSFContext* annexB;
                FfmpegUtils.ThrowIfError(ffmpeg.av_bsf_alloc(ffmpeg.av_bsf_get_by_name(filter), &annexB));
                _annexB = annexB;
                // The input parameters and time base must be set before av_bsf_init, which builds
                // the filter from them.
                ffmpeg.avcodec_parameters_copy(_annexB->par_in, video->codecpar);
                _annexB->time_base_in = video->time_base;
                FfmpegUtils.ThrowIfError(ffmpeg.av_bsf_init(_annexB), $"Cannot start {filter}");
            }

            // fps > 0 is false both for 0 and for the NaN of an unknown 0/0 rate, so either falls
            // back to 25.
            var fps = ffmpeg.av_q2d(video->avg_frame_rate);
            var audio = _audio >= 0 ? _format->streams[_audio]->codecpar : null;
            Parameters = new SourceParameter(
                Path.GetFileName(path),
                new FrameParameter(video->codecpar->width, video->codecpar->height, (AVPixelFormat)video->codecpar->format),
                video->codecpar->codec_id,
                audio == null ? null : new AudioParameter(audio->sample_rate, audio->ch_layout.nb_channels, AVSampleFormat.AV_SAMPLE_FMT_FLTP),
                audio == null ? AVCodecID.AV_CODEC_ID_NONE : audio->codec_id,
                fps > 0 ? fps : 25);
            // The duration is in AV_TIME_BASE units (microseconds) and is negative when unknown,
            // hence the clamp; 5,000,000 µs × 10,000,000 / 1,000,000 gives 50,000,000 ticks, 5 s.
            Duration = TimeSpan.FromTicks(Math.Max(0, _format->duration) * TimeSpan.TicksPerSecond / ffmpeg.AV_TIME_BASE);
        }
        catch
        {
            // Closes what the constructor opened: the caller never gets the source to dispose.
            Dispose();
            throw;
        }
    }

    public SourceParameter Parameters { get; }

    public TimeSpan Duration { get; }

    public bool HasAudio => _audio >= 0;

    public bool HasSubtitles => _subtitle >= 0;

    /// <summary>The media types of the outputs it feeds, one flush packet each at the end.</summary>
    public List<AVMediaType> Feeds { get; } = [];

    protected override async Task ProcessAsync(CancellationToken cancellationToken)
    {
        // A null return ends the loop at the end of the file or on a read error; an empty list,
        // from a stream that is not used, just reads on. Cancellation stops the reading, but the
        // flush packets below are still sent.
        for (var packets = ReadNext(); packets != null && !cancellationToken.IsCancellationRequested; packets = ReadNext())
        {
            foreach (var packet in packets)
                await PushToOutputAsync(packet, cancellationToken);
        }

        foreach (var type in Feeds)
        {
            // Every flush packet carries stream index 0; only MediaType tells them apart.
            var flush = MediaPacket.CreateFlushPacket(0);
            flush.MediaType = type;
            await PushToOutputAsync(flush, cancellationToken);
        }
    }

    // The packets of the next read, video through the Annex B filter; null at the end of the file.
    private unsafe List<MediaPacket>? ReadNext()
    {
        // Allocated for each read and freed in finally; ToMediaPacket moves the data out, so
        // freeing it leaves the MediaPackets intact.
        var packet = ffmpeg.av_packet_alloc();
        try
        {
            if (ffmpeg.av_read_frame(_format, packet) < 0)
                return null;

            var packets = new List<MediaPacket>();
            var index = packet->stream_index;
            if (index == _video && _annexB != null)
            {
                FfmpegUtils.ThrowIfError(ffmpeg.av_bsf_send_packet(_annexB, packet));
                // One input packet can yield zero or more output packets; receive fails once the
                // filter needs more input, which ends the loop. The same AVPacket is reused for
                // output, because move_ref left it blank.
                while (ffmpeg.av_bsf_receive_packet(_annexB, packet) >= 0)
                    packets.Add(ToMediaPacket(packet, index));
            }
            else if (index == _video || index == _audio || index == _subtitle)
            {
                packets.Add(ToMediaPacket(packet, index));
            }

            return packets;
        }
        finally
        {
            ffmpeg.av_packet_free(&packet);
        }
    }

    private unsafe MediaPacket ToMediaPacket(AVPacket* source, int index)
    {
        var stream = _format->streams[index];
        var packet = MediaPacket.AllocateEmpty();
        ffmpeg.av_packet_move_ref(packet, source);
        ffmpeg.av_packet_rescale_ts(packet, stream->time_base, Ticks);
        // Set once, from the pts of the first packet of any stream, or from its dts when the pts
        // is unset; with a first pts of 20,000,000, a later packet at 25,000,000 becomes
        // 5,000,000.
        _start ??= packet.Timestamp != ffmpeg.AV_NOPTS_VALUE ? packet.Timestamp : packet.DecompressionTimestamp;
        // AV_NOPTS_VALUE is left unshifted, so it still means "no timestamp".
        packet.Timestamp -= packet.Timestamp != ffmpeg.AV_NOPTS_VALUE ? _start.Value : 0;
        packet.DecompressionTimestamp -= packet.DecompressionTimestamp != ffmpeg.AV_NOPTS_VALUE ? _start.Value : 0;
        packet.MediaType = stream->codecpar->codec_type;
        if (index == _video)
            packet.VideoCodecType = stream->codecpar->codec_id.ToCodecType();
        if (index == _audio)
        {
            // A G.726 stream's rate, from its bit rate: ToCodecType labels every one 32 kbit/s.
            packet.AudioCodecType = stream->codecpar->codec_id != AVCodecID.AV_CODEC_ID_ADPCM_G726 ? stream->codecpar->codec_id.ToCodecType()
                : stream->codecpar->bit_rate switch { 16000 => CodecType.G726_16k, 24000 => CodecType.G726_24k, 40000 => CodecType.G726_40k, _ => CodecType.G726_32k };
            // Only audio packets carry a sample rate.
            packet.SampleRate = stream->codecpar->sample_rate;
        }

        return packet;
    }

    public override unsafe void Dispose()
    {
        if (_annexB != null)
        {
            // A copy, because av_bsf_free needs an address it can null. The field is cleared so
            // that a second Dispose, or one after a failed constructor, skips it.
            var annexB = _annexB;
            ffmpeg.av_bsf_free(&annexB);
            _annexB = null;
        }

        if (_format != null)
        {
            var format = _format;
            ffmpeg.avformat_close_input(&format);
            _format = null;
        }

        base.Dispose();
    }
}
