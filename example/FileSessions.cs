/*
 * Creates one file per upload session and keeps every session in opening order, so the most recent
 * one is the current session. Writes go straight to that session's file stream. Completing closes
 * the stream and marks the session finished, while aborting closes it, deletes the file and marks
 * it both finished and aborted. Locations reports the paths of all sessions not aborted, in
 * opening order.
 */
using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Example;

/// <summary>Writes each upload session to OUTPUT_DIR/part-N.mp4; an aborted session's file is deleted.</summary>
internal sealed class FileSessions(string directory) : IUploadSessionProvider
{
    private readonly List<FileSession> _sessions = [];

    public IUploadSession? Current => _sessions.LastOrDefault();

    public IReadOnlyList<string> Locations => _sessions.Where(s => !s.Aborted).Select(s => s.Location!).ToList();

    public Task<IUploadSession> OpenNextAsync(CancellationToken ct = default)
    {
        // Numbering counts aborted sessions too: if part-2 was aborted, the next session is
        // part-3.
        _sessions.Add(new FileSession(Path.Combine(directory, $"part-{_sessions.Count + 1}.mp4")));
        return Task.FromResult<IUploadSession>(_sessions[^1]);
    }

    /// <summary>
    /// With no session opened yet, Current is null and an already completed task is returned.
    /// </summary>
    public Task AbortCurrentAsync() => Current?.AbortAsync() ?? Task.CompletedTask;

    private sealed class FileSession(string path) : IUploadSession, IUploadSessionResult
    {
        private readonly FileStream _file = File.Create(path);

        public string? Location => path;
        public bool IsFinished { get; private set; }
        public bool Aborted { get; private set; }

        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default) => _file.WriteAsync(data, ct).AsTask();

        public async Task<IUploadSessionResult> CompleteAsync(CancellationToken ct = default)
        {
            await _file.DisposeAsync();
            IsFinished = true;
            // The session serves as its own result, so the result's Location is this file's path.
            return this;
        }

        public async Task AbortAsync(CancellationToken ct = default)
        {
            await _file.DisposeAsync();
            // The stream is closed first so that its handle is released before the file is
            // removed.
            File.Delete(path);
            IsFinished = Aborted = true;
        }

        public ValueTask DisposeAsync() => _file.DisposeAsync();
    }
}
