// Exports a media file to fragmented MP4 through the TelreRex libraries, playing their caller:
//   dotnet run --project example -- INPUT OUTPUT_DIR [--text WATERMARK] [--copy]
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Exporter.Codec.Common;
using TelreRex.Exporter.Codec.MediaMuxer;
using TelreRex.Exporter.Codec.MediaTranscoder;
using TelreRex.Exporter.Core;
using TelreRex.Exporter.Example;

// With fewer than the two positional arguments, the program prints usage and exits with code 2.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: INPUT OUTPUT_DIR [--text WATERMARK] [--copy]");
    return 2;
}

ffmpeg.RootPath = "/usr/local/lib";
ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
var (input, outputDirectory) = (args[0], args[1]);
// The watermark is taken only when "--text" appears after the first argument and has a value after
// it. For example, "in out --text Hi" gives "Hi", while a trailing "--text" falls back to
// "TelreRex".
var textAt = Array.IndexOf(args, "--text");
var text = textAt > 0 && textAt + 1 < args.Length ? args[textAt + 1] : "TelreRex";
var copy = args.Contains("--copy");
Directory.CreateDirectory(outputDirectory);

var logs = NullLoggerFactory.Instance;
var sessions = new FileSessions(outputDirectory);
using var source = new FileSource(input);
using var pipeline = new Pipeline();
bool IsVideo(MediaPacket p) => p.MediaType == AVMediaType.AVMEDIA_TYPE_VIDEO;
bool IsAudio(MediaPacket p) => p.MediaType == AVMediaType.AVMEDIA_TYPE_AUDIO;

if (copy)
{
    // Packets straight to the muxer, with no fixed video output: a new file at each change of the video stream.
    var muxer = Fmp4MuxerEngineFactory.Create(logs, null!, 2000, sessions, source.Parameters, source.Duration, Guid.NewGuid());
    // Only the video feed is requested, and the filter passes every packet that is not audio.
    source.Feeds.Add(AVMediaType.AVMEDIA_TYPE_VIDEO);
    pipeline.Connect(source, muxer, p => !IsAudio(p));
}
else
{
    var video = new VideoTranscode(logs, source.Parameters, AVCodecID.AV_CODEC_ID_H264, text);
    // The source sample rate is kept and the channel count is capped at two: six channels become
    // 2, and mono stays 1.
    var audio = source.HasAudio ? new AudioTranscode(NullLogger.Instance, source.Parameters.Audio!.SampleRate, Math.Min(2, source.Parameters.Audio.Channels)) : null;
    // The muxer's audio track takes its rate and channels from the transcoder, so the track
    // describes the transcoded output rather than the source.
    var muxer = Fmp4MuxerEngineFactory.Create(logs, video.OutputParameters, 2000, sessions, source.Parameters, source.Duration, Guid.NewGuid(),
        audio == null ? null : new Fmp4AudioTrackParameters(audio.SampleRate, audio.Channels));

    source.Feeds.Add(AVMediaType.AVMEDIA_TYPE_VIDEO);
    // Video packets pass through the transcoder, which burns in the watermark text, and its output
    // then feeds the muxer.
    pipeline.Connect(source, video, IsVideo).Connect(video, muxer);
    if (audio != null)
    {
        source.Feeds.Add(AVMediaType.AVMEDIA_TYPE_AUDIO);
        pipeline.Connect(source, audio, IsAudio).Connect(audio, muxer);
    }
    if (source.HasSubtitles)
    {
        source.Feeds.Add(AVMediaType.AVMEDIA_TYPE_SUBTITLE);
        // Subtitle packets bypass transcoding and go straight to the muxer.
        pipeline.Connect(source, muxer, p => p.MediaType == AVMediaType.AVMEDIA_TYPE_SUBTITLE);
    }
}

var run = pipeline.RunAsync(CancellationToken.None);
// Until the run finishes, WhenAny completes with the 500 ms delay, so progress prints about twice
// a second. A failure of the run is not thrown here; it surfaces at the await below.
while (await Task.WhenAny(run, Task.Delay(500)) != run)
    Console.WriteLine($"progress: {pipeline.Progress}%");

try
{
    await run;
    // The loop exits without printing once the run is done, so the final progress is printed here.
    Console.WriteLine($"progress: {pipeline.Progress}%");
    foreach (var file in sessions.Locations)
        Console.WriteLine($"written: {file}");
    return 0;
}
catch (PipelineException e)
{
    // Each error is labelled as the root cause or as a later error, and the program exits with
    // code 1.
    foreach (var error in e.Errors)
        Console.Error.WriteLine($"{(error.IsRootCause ? "root cause" : "then")}: [{error.BlockName}] {error.Code}: {error.Message}");
    return 1;
}
