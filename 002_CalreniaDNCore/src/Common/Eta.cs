namespace Calrenia.DN.Core.Common;

/// <summary>
/// Procena preostalog vremena iz toka završenih fajlova.
/// Klizni prozor, ne ukupan prosek: brzina sa početka posla ne drži procenu zauvek.
/// </summary>
public sealed class Eta(
	System.Func<System.TimeSpan>? clock = null,
	System.TimeSpan? window = null,
	System.TimeSpan? minimum = null,
	int minimumDone = 20)
{
	private readonly int _minimumDone = minimumDone;
	private readonly System.Func<System.TimeSpan> _clock = clock ?? StartClock();
	private readonly System.TimeSpan _window = window ?? System.TimeSpan.FromSeconds(60);
	private readonly System.TimeSpan _minimum = minimum ?? System.TimeSpan.FromSeconds(15);
	/// <summary>
	/// Pairs of (time, files done), oldest first. They form the sliding window the rate is measured
	/// over.
	/// </summary>
	private readonly System.Collections.Generic.Queue<(System.TimeSpan At, int Done)> _samples = new();
	private System.TimeSpan? _start;
	private int _startDone;

	/// <summary>
	/// By default the clock starts when the Eta is created, so times are relative to that moment.
	/// </summary>
	private static System.Func<System.TimeSpan> StartClock()
	{
		var watch = System.Diagnostics.Stopwatch.StartNew();
		return () => watch.Elapsed;
	}

	/// <summary>null dok nema dovoljno podataka za procenu.</summary>
	public System.TimeSpan? Observe(int done, int total)
	{
		var now = _clock();
		// Brzina se meri od prvog javljanja.
		if (_start is null)
		{
			_start = now;
			_startDone = done;
		}
		_samples.Enqueue((now, done));
		// At least two samples are always kept, so a long gap between reports still leaves a span
		// to measure.
		while (_samples.Count > 2 && now - _samples.Peek().At > _window)
			_samples.Dequeue();
		var (since, sinceDone) = _samples.Peek();
		var spans = now - since;
		// No estimate until at least _minimum (15 s by default) has passed and _minimumDone (20 by
		// default) files are done since the first report, and until the window shows time passing
		// and progress being made. The last two checks also prevent division by zero.
		if (now - _start.Value < _minimum || done - _startDone < _minimumDone || spans <= System.TimeSpan.Zero || done <= sinceDone)
			return null;
		// Example: 30 files in 60 s gives 2 s per file. With 100 files left, the estimate is 200
		// s.
		var secondsPerFile = spans.TotalSeconds / (done - sinceDone);
		// If done exceeds total, the remaining count is clamped to zero, so the estimate is never
		// negative.
		return System.TimeSpan.FromSeconds(System.Math.Max(0, total - done) * secondsPerFile);
	}
}
