namespace EncoderMachine.Codec;

/// <summary>
/// Owns a pointer to a native FFmpeg structure; the derived class frees it in <see cref="OnDisposing"/>.
/// </summary>
public abstract unsafe class UnsafeWrapper<T> : IDisposable where T : unmanaged
{
    private T* _pointer;

    protected UnsafeWrapper(T* pointer)
    {
        _pointer = pointer;
    }

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// After Dispose this throws, while RawPointer still returns the stored value for use inside
    /// OnDisposing.
    /// </summary>
    public T* Pointer => IsDisposed ? throw new ObjectDisposedException(GetType().Name) : _pointer;

    protected T* RawPointer => _pointer;

    protected void UpdatePointer(T* pointer) => _pointer = pointer;

    protected abstract void OnDisposing();

    public void Dispose()
    {
        // Repeated calls are no-ops, so OnDisposing runs at most once.
        if (IsDisposed)
            return;

        OnDisposing();
        // The pointer is cleared even if OnDisposing did not null it itself.
        _pointer = null;
        IsDisposed = true;
    }
}
