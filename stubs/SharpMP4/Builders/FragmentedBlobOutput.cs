// Stand-in for SharpMP4's FragmentedBlobOutput: hands each blob the builder writes — the init segment,
// then each fragment — to its subscribers.
namespace SharpMP4.Builders;

public class FragmentBlobEventArgs(byte[] data) : EventArgs
{
    public byte[] Data { get; } = data;
}

public class FragmentedBlobOutput : IDisposable
{
    public event EventHandler<FragmentBlobEventArgs> OnFragmentReady;

    internal void Write(byte[] blob) => OnFragmentReady?.Invoke(this, new FragmentBlobEventArgs(blob));

    public void Dispose() => OnFragmentReady = null;
}
