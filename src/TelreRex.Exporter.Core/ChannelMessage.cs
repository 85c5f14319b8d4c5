/*
 * Carries one media frame whose payload sits in unmanaged memory. The abstract base owns Data and
 * frees it on Dispose or finalization when it is a SafeNativeMemoryHandle. The factory copies
 * managed bytes into a newly allocated native block. The video and audio subclasses add codec
 * details, and the audio message also keeps its source array and offset.
 */
using System.Runtime.InteropServices;

namespace TelreRex.Exporter.Core;

public abstract class ChannelMessage : IDisposable
{
	public required int ChannelId { private get; init; }
	public required string Server { private get; init; }
	public DateTime Timestamp { get; set; }
	public int KeyFrameIdx { get; set; }
	public int DeltaFrameIndex { set; private get; }
	public IFrameData Data { get; set; } = null!;
	public int SequenceID { set; private get; }

	private bool _isDisposed;

	/// <summary>
	/// Guarded by _isDisposed, so later calls do nothing. Only a native handle in Data is freed;
	/// any other IFrameData implementation is left to whoever owns it.
	/// </summary>
	private void ReleaseUnmanagedResources()
	{
		if (_isDisposed)
			return;

		if (Data is SafeNativeMemoryHandle handle)
			handle.Dispose();

		_isDisposed = true;
	}

	public void Dispose()
	{
		ReleaseUnmanagedResources();
		GC.SuppressFinalize(this);
	}

	// 소멸자는 GC가 처리하지 못한 경우를 대비한 안전장치입니다.
	// 권장 방식은 항상 .Dispose()를 호출하는 것입니다.
	~ChannelMessage()
	{
		ReleaseUnmanagedResources();
	}
}

public static class FrameDataFactory
{
	public static IFrameData FromBytes(byte[] data, int offset, int size) =>
		ToNative(data, offset, size);

	public static IFrameData FromBytes(ArraySegment<byte> data) =>
		ToNative(data.Array!, data.Offset, data.Count);

	/// <summary>
	/// Allocates exactly size bytes and copies data[offset] through data[offset + size - 1] into
	/// them; for example, offset 4 and size 10 copy bytes 4 to 13. The returned handle is then
	/// owned by whoever stores it, normally ChannelMessage.Data.
	/// </summary>
	private static IFrameData ToNative(byte[] data, int offset, int size)
	{
		var handle = new SafeNativeMemoryHandle(size);
		Marshal.Copy(data, offset, handle.DangerousGetHandle(), size);
		return handle;
	}
}

public sealed class VideoMessage : ChannelMessage
{
	public bool IsKeyFrame { get; set; }
	public CodecType ImageCodecType { get; set; }
	private bool _isInvertedColors;
	public bool IsInvertedColors { private get => _isInvertedColors; set => _isInvertedColors = value; }
}

public sealed class AudioMessage : ChannelMessage
{
	public CodecType AudioCodecType { get; set; }
	public int SampleRate { get; set; }
	private byte[] _dataBytes = null!;
	public byte[] DataBytes { set => _dataBytes = value; }
	private int _offset;
	public int Offset { set => _offset = value; }

	public void SetDataFromBytes(byte[] bytes, int offset = 0)
	{
		// Copies from offset to the end of the array; with the default offset 0 the whole array is
		// copied.
		Data = FrameDataFactory.FromBytes(bytes, offset, bytes.Length - offset);
		DataBytes = bytes;
		Offset = offset;
	}
}
