/*
 * Owns one block of unmanaged memory allocated with AllocHGlobal and exposes it as frame data. A
 * positive size is reported to the GC as memory pressure until the block is released.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TelreRex.Exporter.Core;

public sealed class SafeNativeMemoryHandle : SafeHandleZeroOrMinusOneIsInvalid, IFrameData
{
	public int Size { get; }

	public SafeNativeMemoryHandle(int size) : base(true)
	{
		Size = size;

		SetHandle(Marshal.AllocHGlobal(size));

		if (Size > 0)
			GC.AddMemoryPressure(Size);
	}

	protected override bool ReleaseHandle()
	{
		if (handle == IntPtr.Zero)
			return false;

		if (Size > 0)
			GC.RemoveMemoryPressure(Size);

		Marshal.FreeHGlobal(handle);

		handle = IntPtr.Zero;
		return true;
	}
}
