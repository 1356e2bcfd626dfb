namespace Calrenia.DN.Core.Duplicates;

using System.Numerics;
using System.Threading.Tasks;
using Common;

/// <summary>
///     Finds recordings that sound as though they came from the same source. Candidate pairs come from names and from
///     short fingerprint probes; candidates are then compared in full with <see cref="FingerprintMatcher" />.
/// </summary>
public sealed class DuplicateFinder
{
	private readonly DuplicateStore store;

	/// <summary>
	///     Largest difference in usable audio length between two songs that are still compared with each other.
	/// </summary>
	internal const int ProbeLengthMs = 3000;

	/// <summary>
	///     Largest bit error rate between two probe windows for them to count as matching.
	/// </summary>
	internal const double ProbeMaxBer = 0.3;

	/// <summary>
	///     Groups larger than this are searched by sorted length. This removes the worst-case quadratic cost without
	///     changing groups up to this size.
	/// </summary>
	internal const int LargeBucket = 40;
	private readonly ManualResetEventSlim _running;

	public DuplicateFinder(DuplicateStore store)
	{
		this.store = store;
		_running = new ManualResetEventSlim(true);
	}

	public bool Paused {
		get
			=> !_running.IsSet;
	}

	public void Pause()
		=> _running.Reset();

	public void Resume()
		=> _running.Set();

	/// <summary>
	///     Reads fingerprints in a scope and reports groups. Existing comparisons are reused; new ones are computed
	///     and stored.
	///     Work runs on a thread-pool thread. Cancellation keeps everything stored so far.
	///     With a focus, only pairs touching the focused songs are searched, and only groups containing one of them are
	///     returned.
	/// </summary>
	public Task<DuplicateResult> FindAsync(IReadOnlyCollection<long> scope, IReadOnlyCollection<long>? focus, DuplicateOptions options,
	                                       IProgress<DuplicateProgress>? progress, CancellationToken cancellationToken, int parallel = 2)
	{
		// A new search always starts unpaused, even if an earlier one was left paused.
		_running.Set();
		return Task.Run(() =>
		{
			var wanted = scope.ToHashSet();
			var songs = store.Songs().Where(s => wanted.Contains(s.Id)).ToDictionary(s => s.Id);
			var focused = focus?.Where(songs.ContainsKey).ToHashSet();
			var probes = new Probe?[songs.Count];
			var list = songs.Values.ToList();

			Run(DuplicatePhase.Preparing, list.Count, progress, cancellationToken, parallel, i =>
			{
				var fp = store.Fingerprint(list[i].Id);
				if (fp is not null) { probes[i] = Probe.Of(fp); }
			});

			// A possible rip or file can appear under an unusual name. Sorting by usable audio length lets every song
			// meet similarly long songs without examining all possible pairs.
			var candidates = new HashSet<(long A, long B)>();

			// Pairs are kept with the smaller id first; in a focused pass at least one song must be focused.
			void Link(long x, long y)
			{
				if (x != y && (focused is null || focused.Contains(x) || focused.Contains(y)))
					candidates.Add(x < y ? (x, y) : (y, x));
			}

			foreach (var (x, y) in ByName(list))
				Link(x, y);

			var byLength = Enumerable.Range(0, list.Count).Where(i => probes[i] != null)
			                         .OrderBy(i => probes[i]!.SpanMs).ToArray();
			var targets = Enumerable.Range(0, byLength.Length).Where(n => focused is null || focused.Contains(list[byLength[n]].Id)).ToArray();
			// Each target writes only its own slot, so the parallel workers need no lock. The
			// slots are merged into candidates afterwards on one thread.
			var found = new List<(long A, long B)>[targets.Length];
			Run(DuplicatePhase.Searching, targets.Length, progress, cancellationToken, parallel, t =>
			{
				int i = targets[t];
				var probe = probes[byLength[i]]!;
				var results = found[t] = new List<(long A, long B)>();
				for (int j = i + 1; j < byLength.Length; j++)
				{
					// byLength is sorted by SpanMs, so once the difference exceeds ProbeLengthMs
					// every later song is longer still and the scan can stop.
					if (probes[byLength[j]]!.SpanMs - probe.SpanMs > ProbeLengthMs)
						break;
					if (Probe.Similar(probe, probes[byLength[j]]!))
						results.Add((list[byLength[i]].Id, list[byLength[j]].Id));
				}

				// Unfocused passes only look forward. Each pair is reached from its shorter song,
				// so looking backward as well would only repeat pairs.
				if (focused is null)
					return;

				// A new song may be much shorter and therefore sort before an older song. Check that direction too. The
				// focus bounds this work to the changed scope rather than the whole library.
				for (int j = i - 1; j >= 0 && probe.SpanMs - probes[byLength[j]]!.SpanMs <= ProbeLengthMs; j--)
					if (Probe.Similar(probe, probes[byLength[j]]!))
						results.Add((list[byLength[i]].Id, list[byLength[j]].Id));
			});

			foreach (var (x, y) in found.Where(f => f is not null).SelectMany(f => f!))
				Link(x, y);

			// Reuse stored pairs; only candidates without a stored result are compared.
			var known = store.Pairs(songs).ToDictionary(p => (p.A, p.B));
			// Sorting by A and then B makes consecutive comparisons share the first song, so the
			// small FIFO cache keeps hitting.
			var todo = candidates.Where(c => !known.ContainsKey(c)).OrderBy(c => c.A).ThenBy(c => c.B).ToList();

			// Keep up to 64 decoded fingerprints; sorted pairs let neighbouring comparisons reuse them.
			var cache = new FingerprintCache(store, 64);
			var fresh = new List<(PairResult Result, DupSong A, DupSong B)>();
			object gate = new();
			Run(DuplicatePhase.Comparing, todo.Count, progress, cancellationToken, parallel, i =>
			{
				var (a, b) = todo[i];
				var fa = cache.Get(a);
				var fb = cache.Get(b);
				// A pair with a missing fingerprint is skipped and not stored. If Groups.Build
				// later asks for it, Confirmed records it as Insufficient.
				if (fa is null || fb is null)
					return;
				var r = PairResult.Of(a, b, FingerprintMatcher.Compare(fa, fb));
				lock (gate)
				{
					known[(r.A, r.B)] = r;
					fresh.Add((r, songs[a], songs[b]));
					// Results are written to the store in batches of 200. This bounds memory and
					// limits what a crash could lose.
					if (fresh.Count >= 200)
					{
						store.SavePairs(fresh);
						fresh.Clear();
					}
				}
			}, () => { lock (gate) { store.SavePairs(fresh); fresh.Clear(); } });

			// Building groups may ask for pairs that were not compared yet. Those results are stored too, including
			// the ones that lack a fingerprint.
			var extra = new List<(PairResult Result, DupSong A, DupSong B)>();
			PairResult Confirmed(DupSong a, DupSong b)
			{
				PairResult result;
				// Both results are ordered with the smaller id first, which is the key shape used
				// by candidates and known.
				if (cache.Get(a.Id) is not { } fa || cache.Get(b.Id) is not { } fb)
					result = new PairResult(Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id), RecordingRelation.Insufficient, null, 0, 0, "Otisak zvuka nije dostupan.");
				else
					result = PairResult.Of(a.Id, b.Id, FingerprintMatcher.Compare(fa, fb));
				extra.Add((result, a, b));
				return result;
			}

			var groups = Groups.Build(songs, known.Values, options, Confirmed);
			store.SavePairs(extra);

			// Keep a focused pass small by returning only groups which contain a song from that pass.
			if (focused is not null)
				groups = groups.Where(g => g.Members.Any(m => focused.Contains(m.Song.Id))).ToList();

			// The compared count covers the new comparisons from both the search and the grouping.
			// Reused is the number of candidates that already had a stored result.
			return new DuplicateResult(groups, songs.Count, todo.Count + extra.Count, candidates.Count - todo.Count);
		}, cancellationToken);
	}

	/// <summary>
	///     Candidate links from names. Songs with an artist are paired within groups of the same name key. Songs without
	///     an artist are paired with the songs of the same title key that are closest in length; that pass is capped at
	///     <see cref="LargeBucket" /> partners per song.
	/// </summary>
	internal static IEnumerable<(long A, long B)> ByName(IReadOnlyList<DupSong> songs)
	{
		var named = songs.Select(s => (Song: s, Name: Names.Of(s.Artist, s.Title, s.Album, s.Path))).ToList();

		foreach (var g in named.Where(n => n.Name.Key.Length > 0 && n.Name.ArtistKey.Length > 0)
		                       .GroupBy(n => n.Name.Key, StringComparer.Ordinal))
		{
			var members = g.Select(b => b.Song).OrderBy(s => s.SoundMs).ToList();
			for (int i = 0; i < members.Count; i++)
				for (int j = i + 1; j < members.Count; j++)
				{
					// Buckets of up to LargeBucket songs are paired completely. Larger buckets,
					// sorted by SoundMs, stop at the first partner whose length differs by more
					// than ProbeLengthMs.
					if (members.Count > LargeBucket && members[j].SoundMs - members[i].SoundMs > ProbeLengthMs)
						break;
					yield return (members[i].Id, members[j].Id);
				}
		}

		var byTitle = named.Where(n => n.Name.Key.Length > 0)
		                   .ToLookup(n => n.Name.TitleKey, StringComparer.Ordinal);
		foreach (var n in named.Where(n => n.Name.Key.Length > 0 && n.Name.ArtistKey.Length == 0))
		{
			var song = n.Song;
			var name = n.Name;
			// Songs with no artist take only the LargeBucket title matches closest in length,
			// which also includes songs that do have an artist.
			foreach (var o in byTitle[name.TitleKey].Where(o => o.Song.Id != song.Id)
			                                      .OrderBy(o => Math.Abs(o.Song.SoundMs - song.SoundMs))
			                                      .Take(LargeBucket))
				yield return (song.Id, o.Song.Id);
		}
	}


	// Runs one phase in parallel at below-normal priority, honours pausing and reports progress at most every 250 ms.
	private void Run(DuplicatePhase phase, int total, IProgress<DuplicateProgress>? progress, CancellationToken cancellationToken, int parallel,
	                 Action<int> work, Action? flush = null)
	{
		int done = 0;
		var eta = new Eta();
		object gate = new();
		var last = DateTime.MinValue;
		progress?.Report(new DuplicateProgress(phase, 0, total, null, false));
		try
		{
			Parallel.For(0, total, new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = cancellationToken }, i =>
			{
				// The pause check runs once per item before work starts, so items already running
				// finish before the phase waits.
				if (!_running.IsSet)
				{
					// Save completed work before waiting, otherwise a long comparison phase can keep
					// its partial batch in memory while paused.
					flush?.Invoke();
					progress?.Report(new DuplicateProgress(phase, done, total, null, true));
					// Waiting with the token lets cancellation end a pause; the resulting
					// OperationCanceledException still passes through the flush in the finally
					// block.
					_running.Wait(cancellationToken);
				}
				var thread = Thread.CurrentThread;
				var priority = thread.Priority;
				// The thread-pool thread's priority is restored in finally so the lowered priority
				// never leaks to other pool work.
				thread.Priority = ThreadPriority.BelowNormal;
				try { work(i); }
				finally { thread.Priority = priority; }
				lock (gate)
				{
					TimeSpan? remaining = eta.Observe(++done, total);
					// The report at done == total always goes out, so the final count is shown
					// even when it falls inside the 250 ms interval.
					if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(250) || done == total)
					{
						last = DateTime.UtcNow;
						progress?.Report(new DuplicateProgress(phase, done, total, remaining, false));
					}
				}
			});
		}
		finally
		{
			// Cancellation may already be observed by Parallel.For. Always persist items completed before observing it.
			flush?.Invoke();
		}
	}

	/// <summary>
	///     Small first-in-first-out cache of decoded fingerprints, so a song joining several candidate pairs is loaded
	///     once while it stays among the last <c>capacity</c> loaded songs.
	/// </summary>
	private sealed class FingerprintCache
	{
		private readonly DuplicateStore store;
		private readonly int capacity;
		private readonly Dictionary<long, AudioFingerprint?> _items;
		private readonly Queue<long> _order;
		private readonly object _gate;

		public FingerprintCache(DuplicateStore store, int capacity)
		{
			this.store = store;
			this.capacity = capacity;
			_items = new Dictionary<long, AudioFingerprint?>();
			_order = new Queue<long>();
			_gate = new object();
		}

		public AudioFingerprint? Get(long id)
		{
			lock (_gate)
				if (_items.TryGetValue(id, out var cached))
					return cached;

			// Loading can be slow; don't hold the lock across it. A worker that loses a race
			// just loads the fingerprint again.
			var fp = store.Fingerprint(id);
			// TryAdd keeps the first value stored. A racing load is returned to its caller but not
			// added, which keeps _order free of duplicate ids.
			lock (_gate)
				if (_items.TryAdd(id, fp))
				{
					_order.Enqueue(id);
					// Removal is in insertion order, not by recent use. A null result is cached
					// too, so songs without a fingerprint are not reloaded either.
					while (_order.Count > capacity)
						_items.Remove(_order.Dequeue());
				}
			return fp;
		}
	}

}

/// <summary>
///     Up to three short windows of fingerprint codes, taken at 20%, 50% and 80% of the audible part. A pair whose
///     shared windows match within <see cref="DuplicateFinder.ProbeMaxBer" /> is worth a full comparison.
/// </summary>
internal sealed class Probe
{
	public const int Length = 64; // Frames compared per window.
	public const int Search = 64; // Frames of shift allowed in either direction.

	private Probe(int spanMs, uint[][] windows)
	{
		SpanMs = spanMs;
		Windows = windows;
	}

	public int SpanMs { get; }
	public uint[][] Windows { get; }

	private static readonly double[] Places = [0.2, 0.5, 0.8];

	public static Probe? Of(AudioFingerprint fingerprint)
	{
		int start = fingerprint.FirstSound;
		int end = Array.LastIndexOf(fingerprint.Silent, false);
		// A negative FirstSound gives a count of zero. No windows are built and SpanMs is the
		// frame time of zero.
		int count = start < 0 ? 0 : end - start + 1;
		var windows = new uint[Places.Length][];

		// Windows too close to the edges or with too little sound stay empty.
		for (int n = 0; n < Places.Length && count > 0; n++)
		{
			// Example: start 100 and count 1000 put the 50% window's center at frame 600 and its
			// compared frames at 568..631.
			int center = start + (int)(Places[n] * count);
			int first = center - Length / 2;
			// A window is skipped unless the full Search margin fits inside the frames on both
			// sides. This keeps every shifted read in Best inside the copied slice.
			if (first - Search < 0 || first + Length + Search > fingerprint.Frames)
				continue;
			int active = 0;
			for (int i = first; i < first + Length; i++)
				active += !fingerprint.Silent[i] ? 1 : 0;
			// At least 70% of the Length frames must be non-silent, which means 45 of 64. Mostly
			// silent windows would match each other too easily.
			if (active < Length * 0.7)
				continue;
			windows[n] = fingerprint.Codes[(first - Search)..(first + Length + Search)];
		}

		return new Probe((int)AudioFingerprint.FrameTime(count).TotalMilliseconds, windows);
	}

	public static bool Similar(Probe a, Probe b)
	{
		int shared = 0;
		int matching = 0;
		for (int n = 0; n < Places.Length; n++)
		{
			uint[]? left = a.Windows[n], right = b.Windows[n];
			if (left is null || right is null)
				continue;
			shared++;
			if (Best(left, right) <= DuplicateFinder.ProbeMaxBer)
				matching++;
		}

		// With two or three shared windows, at least two must match. With exactly one shared
		// window, that window must match. With no shared window the result is false, so songs
		// whose windows are all empty are never paired by probes.
		return shared >= 2 ? matching >= 2 : shared == 1 && matching == 1;
	}

	/// <summary>
	///     Finds the smallest bit error rate over shifts of up to <see cref="Search" /> frames in either direction.
	/// </summary>
	private static double Best(uint[] a, uint[] b)
	{
		int best = int.MaxValue;
		for (int shift = -Search; shift <= Search; shift++)
		{
			int distance = 0;
			// The loop stops once a shift already exceeds the best distance found, because that
			// shift can no longer win. The sum that remains is then only a lower bound, which
			// Math.Min still handles correctly.
			for (int i = 0; i < Length && distance < best; i++)
				// Bit error rate = Σ popCount(a[64+i] XOR b[64+shift+i]) / (64 * 32).
				distance += BitOperations.PopCount(a[Search + i] ^ b[Search + shift + i]);
			best = Math.Min(best, distance);
		}
		return best / (Length * 32.0);
	}
}
