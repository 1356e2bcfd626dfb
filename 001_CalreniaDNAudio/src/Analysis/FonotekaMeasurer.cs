using System.Runtime.InteropServices;
using Calrenia.DN.Core.Common;
using Calrenia.DN.Core.Measure;

namespace Calrenia.DN.Audio.Analysis;

public sealed record MeasureProgress(
    int Done, int Total, int Failed, string? Current,
    TimeSpan? Remaining, bool Paused);

/// <summary>
/// Measures a song list with a worker pool (decoding is the
/// bottleneck, so more than about two workers gains nothing) and
/// persists every finished song, so an interrupted run loses at
/// most the songs in flight. Pausable by throttle rather than
/// pool tear-down: a paused run keeps its workers parked.
/// </summary>
public sealed class FonotekaMeasurer
{
    private readonly MeasureStore _store;
    private readonly ManualResetEventSlim _running;

    public FonotekaMeasurer(MeasureStore store)
    {
        _store = store;
        _running = new ManualResetEventSlim(initialState: true);
    }

    public bool Paused => !_running.IsSet;

    public void Pause() => _running.Reset();

    public void Resume() => _running.Set();

    public async Task<(int Done, int Failed)> MeasureAsync(
        IReadOnlyList<(long Id, string Path, long Size, long Modified, int? BitrateKbps)> songs,
        IProgress<MeasureProgress>? progress,
        CancellationToken cancellationToken,
        int parallel = 2)
    {
        var done = 0;
        var failed = 0;
        var eta = new Eta(minimumDone: 20);
        var gate = new object();
        // Every run starts unpaused, even if Pause was called before.
        _running.Set();
        progress?.Report(new MeasureProgress(0, songs.Count, 0, null, null, false));

        await Parallel.ForEachAsync(songs, new ParallelOptions
        {
            MaxDegreeOfParallelism = parallel,
            CancellationToken = cancellationToken
        }, (song, ct) =>
        {
            // The pause check is per song; songs already decoding finish first.
            if (!_running.IsSet)
            {
                progress?.Report(new MeasureProgress(done, songs.Count, failed, song.Path, null, true));
                // Cancellation while parked throws from Wait and ends the run.
                _running.Wait(ct); // parked until resumed or cancelled
            }

            var thread = Thread.CurrentThread;
            // Pool threads are reused, so the original priority is restored in finally.
            var priority = thread.Priority;
            thread.Priority = ThreadPriority.BelowNormal; // UI first
            Measurement measurement;
            try
            {
                using var reader = new AudioDecoder().Open(song.Path);
                measurement = SongAnalyzer.AnalyzeAndRate(
                    reader, song.Id, song.Size, song.Modified,
                    Path.GetExtension(song.Path), song.BitrateKbps, ct);
            }
            catch (Exception ex) when (ex is AudioDecodeException
                                       or IOException
                                       or UnauthorizedAccessException
                                       or InvalidDataException
                                       or NotSupportedException
                                       or COMException)
            {
                // A song this decoder refuses still closes out with a
                // score, so the user can delete it instead of being stuck.
                measurement = Measurement.Failed(
                        song.Id, song.Size, song.Modified, ex.Message)
                    with
                    { Score = 0, Problems = "Pesma ne može da se dekodira: " + ex.Message };
            }
            finally
            {
                thread.Priority = priority;
            }

            // Saved before counting, so a song counts as done only once stored.
            _store.Save(measurement);
            // done, failed and the ETA are shared by workers, so updates and reports go under one
            // lock.
            lock (gate)
            {
                done++;
                if (measurement.Error != null)
                {
                    failed++;
                }
                progress?.Report(new MeasureProgress(
                    done, songs.Count, failed, song.Path,
                    eta.Observe(done, songs.Count), false));
            }

            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);
        // Returns songs measured without error, and the failures.
        return (done - failed, failed);
    }
}
