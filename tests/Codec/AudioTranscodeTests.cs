/*
 * Feeds tones generated by the ffmpeg command, and one silence packet, through AudioTranscode at a
 * 16 kHz target. It checks the codec, rate and timestamps of the output and how many seconds the
 * AAC decodes back to. Tone cuts a WAV's data chunk into 20 ms packets, and TranscodeAsync runs
 * the block between Media's source and sink. DecodedSeconds wraps the AAC payloads in ADTS headers
 * so ffmpeg can decode them to PCM and count the samples.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.MediaTranscoder;
using TelreRex.Exporter.Core;
using static TelreRex.Exporter.Tests.Codec.Media;

namespace TelreRex.Exporter.Tests.Codec;

public class AudioTranscodeTests
{
    /// <summary>
    /// One second in ticks, the start time the first output packet is expected to keep.
    /// </summary>
    private static readonly long Start = TimeSpan.TicksPerSecond;

    // Packets of 20 ms of a test tone encoded by FFmpeg with the given codec and rate.
    internal static List<MediaPacket> Tone(string codec, CodecType type, int sampleRate, int bytesPerSample, long startTicks, double seconds = 1)
    {
        var data = WavData(Make("wav", "-f", "lavfi", "-i", $"sine=frequency=440:sample_rate={sampleRate}:duration={seconds}", "-c:a", codec, "-f", "wav"));
        // Bytes in 20 ms: 8000 / 50 * 1 = 160 for mu-law, 16000 / 50 * 2 = 640 for 16-bit PCM; a
        // short last chunk still gets the full 20 ms.
        int packetBytes = sampleRate / 50 * bytesPerSample;
        return data.Chunk(packetBytes).Select((chunk, i) =>
        {
            // Packet i starts i * 200,000 ticks after startTicks.
            var packet = Packet(chunk, AVMediaType.AVMEDIA_TYPE_AUDIO, startTicks + i * TimeSpan.TicksPerSecond / 50, TimeSpan.TicksPerSecond / 50);
            packet.AudioCodecType = type;
            packet.SampleRate = sampleRate;
            return packet;
        }).ToList();
    }

    private static byte[] WavData(byte[] wav)
    {
        // Reads the 4-byte chunk size after the first "data" tag and returns that many bytes from
        // 8 past the tag; a tag at 36 puts the size at 40 and the samples at 44.
        int data = wav.AsSpan().IndexOf("data"u8);
        return wav[(data + 8)..(data + 8 + BitConverter.ToInt32(wav, data + 4))];
    }

    private static Task<List<MediaPacket>> TranscodeAsync(List<MediaPacket> packets) =>
        TransformAsync(new AudioTranscode(NullLogger.Instance, 16000), packets, AVMediaType.AVMEDIA_TYPE_AUDIO);

    // Seconds of audio that FFmpeg decodes from the AAC packets (16 kHz mono), framed as ADTS.
    private static double DecodedSeconds(List<MediaPacket> aac)
    {
        var adts = aac.SelectMany(p =>
        {
            var payload = Bytes(p);
            // The frame length counts the 7-byte header: a 200-byte payload gives 207, spread over
            // bytes 3 to 5 as length >> 11, length >> 3 and the low 3 bits shifted up by 5.
            int length = payload.Length + 7;
            return new byte[] { 0xFF, 0xF1, 1 << 6 | 8 << 2, (byte)(1 << 6 | length >> 11), (byte)(length >> 3), (byte)((length & 7) << 5 | 0x1F), 0xFC }.Concat(payload);
        }).ToArray();
        var input = TempFile("aac");
        File.WriteAllBytes(input, adts);
        var pcm = WavData(Make("wav", "-i", input, "-c:a", "pcm_s16le", "-f", "wav"));
        File.Delete(input);
        // 16-bit mono at 16 kHz: 64,000 bytes decode to 2.0 s.
        return pcm.Length / 2 / 16000.0;
    }

    [Fact]
    public async Task TranscodesMuLawToAacAtTheTargetRate()
    {
        var aac = await TranscodeAsync(Tone("pcm_mulaw", CodecType.MuLaw, 8000, 1, Start, 2));

        Assert.All(aac, p => Assert.Equal((CodecType.AAC, 16000, AVMediaType.AVMEDIA_TYPE_AUDIO), (p.AudioCodecType, p.SampleRate, p.MediaType)));
        Assert.Equal(Start, aac[0].Timestamp);
        // AAC frames hold 1024 samples, so at 16 kHz packets are 10,000,000 * 1024 / 16000 =
        // 640,000 ticks apart.
        Assert.Equal(TimeSpan.TicksPerSecond * 1024 / 16000, aac[1].Timestamp - aac[0].Timestamp);
        // The upper bound allows up to 0.2 s more than the input.
        Assert.InRange(DecodedSeconds(aac), 2.0, 2.2);
    }

    [Fact]
    public async Task TurnsASilencePacketIntoAsMuchAac()
    {
        var silence = MediaPacket.AllocateEmpty();
        silence.MediaType = AVMediaType.AVMEDIA_TYPE_AUDIO;
        silence.IsSilence = true;
        silence.SilenceDuration = TimeSpan.FromSeconds(1);
        silence.Timestamp = Start;

        var aac = await TranscodeAsync([silence]);

        Assert.Equal(Start, aac[0].Timestamp);
        Assert.InRange(DecodedSeconds(aac), 1.0, 1.2);
    }

    [Fact]
    public async Task DecodesBothSidesOfACodecAndRateChange()
    {
        // One second of 8 kHz mu-law, then one second of 16 kHz PCM from Start, with no gap
        // between them.
        var packets = Tone("pcm_mulaw", CodecType.MuLaw, 8000, 1, 0).Concat(Tone("pcm_s16le", CodecType.PCM, 16000, 2, Start)).ToList();

        var aac = await TranscodeAsync(packets);

        Assert.InRange(DecodedSeconds(aac), 2.0, 2.2);
    }

    [Fact]
    public async Task APacketOfACodecWithNoDecoderFailsTheBlock()
    {
        // Mu-law bytes labelled with a video codec type, 0.1 s or 5 packets.
        var packets = Tone("pcm_mulaw", CodecType.H264, 8000, 1, 0, 0.1);

        var error = await Assert.ThrowsAsync<PipelineException>(() => TranscodeAsync(packets));

        var root = Assert.Single(error.Errors, e => e.IsRootCause);
        Assert.Equal(nameof(AudioTranscode), root.BlockName);
        Assert.Equal(PipelineErrorCode.DecodingFailed, root.Code);
    }
}
