/*
 * Builds an FFmpeg AVDictionary of string options from a .NET dictionary. The native pointer
 * starts null; av_dict_set creates the dictionary on the first entry and may move it later, so Set
 * stores the pointer back after each call. Disposal frees it only when the constructor's dispose
 * flag was set and it still holds entries.
 */
using EncoderMachine.Codec;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace TelreRex.Exporter.Codec.Common;

internal class FFDictionary : UnsafeWrapper<AVDictionary>
{
    private bool requireDisposing;

    public unsafe FFDictionary(Dictionary<string, string> dictionary, bool dispose = true) : base(null)
    {
        Copy(dictionary);
        requireDisposing = dispose;
    }

    public string this[string key]
    {
        set => Set(key, value);
    }

    public static unsafe implicit operator AVDictionary*(FFDictionary dictionary)
        => dictionary.Pointer;

    public unsafe void Set(string key, string value)
    {
        var ptr = Pointer;
        // Flags 0 make a repeated key overwrite the earlier value, so the last assignment of a key
        // wins.
        av_dict_set(&ptr, key, value, 0);
        UpdatePointer(ptr); // In case the pointer changed
    }

    public void Copy(Dictionary<string, string> dictionary)
    {
        foreach (var keyValuePair in dictionary)
            this[keyValuePair.Key] = keyValuePair.Value;
    }

    internal unsafe void Update(AVDictionary* pointer) => UpdatePointer(pointer);

    protected override unsafe void OnDisposing()
    {
        var ptr = RawPointer;
        if (requireDisposing && ptr != null && av_dict_count(ptr) > 0)
        {
            av_dict_free(&ptr);
        }
    }
}
