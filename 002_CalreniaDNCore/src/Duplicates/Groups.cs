using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// Builds the review groups out of the duplicate pairs.
///
/// Pairs are grouped as a graph: if a and b are a pair, and b and c are a pair, all three are
/// one group.
///
/// Each group keeps one recording, chosen by <see cref="Best"/>. Every other member is marked
/// for deletion when it is the same recording, or for checking when it is only probably the
/// same or when its name says it is another version.
/// </summary>
public static class Groups
{
    /// <summary>
    /// How much shorter a copy has to be before its length counts against it.
    /// </summary>
    internal const int ShorterMs = 2000;

    private static readonly CultureInfo Sr = CultureInfo.GetCultureInfo("sr-Latn-RS");

    public static List<DuplicateGroup> Build(
        IReadOnlyDictionary<long, DupSong> songs,
        IEnumerable<PairResult> pairs,
        DuplicateOptions options,
        Func<DupSong, DupSong, PairResult> compare)
    {
        // Adjacency lists in both directions, so a walk from any member reaches the whole group.
        var graph = new Dictionary<long, List<long>>();
        var results = new Dictionary<(long, long), PairResult>();

        // Only pairs judged the same recording, or probably the same, link songs into groups.
        foreach (var pair in pairs)
        {
            // Every pair is remembered, whatever its relation, so the member comparisons below can
            // reuse it instead of comparing again.
            results[(pair.A, pair.B)] = pair;

            if (pair.Relation is not (RecordingRelation.SameRecording or RecordingRelation.ProbablySame))
            {
                continue;
            }

            // A pair naming a song that is not in the set is dropped, so the walk never looks up a
            // missing song.
            if (!songs.ContainsKey(pair.A) || !songs.ContainsKey(pair.B))
            {
                continue;
            }

            if (!graph.TryGetValue(pair.A, out var edges)) graph[pair.A] = edges = [];
            edges.Add(pair.B);
            if (!graph.TryGetValue(pair.B, out var back)) graph[pair.B] = back = [];
            back.Add(pair.A);
        }

        var identity = songs.Values.ToDictionary(s => s.Id, s => Names.Of(s.Artist, s.Title, s.Album, s.Path));
        var groups = new List<DuplicateGroup>();
        var placed = new HashSet<long>();

        // The smallest id first, so groups keep a stable order from one run to the next.
        foreach (var start in graph.Keys.Order())
        {
            // A start already reached from an earlier, smaller id belongs to that group and must
            // not open a second one.
            if (!placed.Add(start))
            {
                continue;
            }

            var ids = new List<long> { start };
            var queue = new Queue<long>([start]);

            while (queue.Count > 0)
            {
                // Every id in the walk was added to the graph with at least one edge, so this
                // lookup cannot miss.
                foreach (var id in graph[queue.Dequeue()])
                {
                    if (placed.Add(id))
                    {
                        ids.Add(id);
                        queue.Enqueue(id);
                    }
                }
            }

            var members = ids.Select(id => songs[id]).ToList();
            var best = Best(members, identity, options);

            // The recording that stays comes first.
            var listed = new List<GroupMember>
            {
                new(best, Decision.Keep, null, 0, KeepWhy(best), identity[best.Id].Kinds),
            };

            foreach (var song in members.Where(m => m.Id != best.Id).OrderBy(m => m.Path, StringComparer.OrdinalIgnoreCase))
            {
                // Stored pairs are looked up with the smaller id first; a pair stored the other
                // way round would be missed here and compared again.
                var key = best.Id < song.Id ? (best.Id, song.Id) : (song.Id, best.Id);
                // A missing pair is compared and cached under the same key, so it is computed once
                // per run.
                var pair = results.TryGetValue(key, out var hit) ? hit : results[key] = compare(best, song);

                // The offset is signed the other way when the pair was stored the other way;
                // keep it relative to the member, not to the pair key.
                var offset = (int)Math.Round(AudioFingerprint.FrameTime(pair.A == best.Id ? pair.OffsetFrames : -pair.OffsetFrames).TotalMilliseconds);
                var conflict = Names.Conflict(identity[best.Id].Kinds, identity[song.Id].Kinds);

                var (decision, why) = pair.Relation switch
                {
                    RecordingRelation.SameRecording when options.SeparateVersions && conflict != 0 =>
                        (Decision.Check, "Zvuk je isti, ali ime kaže da je druga verzija (" + Names.Describe(conflict) + "). Preslušaj."),

                    RecordingRelation.SameRecording =>
                        (Decision.Delete, DeleteWhy(song, best)),

                    RecordingRelation.ProbablySame when options.SeparateVersions && conflict != 0 =>
                        (Decision.Check, "Zvuk je sličan, a ime kaže da je druga verzija (" + Names.Describe(conflict) + "). Preslušaj."),

                    _ => (Decision.Check, pair.Evidence),
                };

                listed.Add(new(song, decision, pair.Similarity, offset, why, identity[song.Id].Kinds));
            }

            // The group id is its smallest member id, the same as the start of the walk.
            groups.Add(new(ids.Min(), listed));
        }

        // Groups are sorted by title for display; the id breaks ties so equal titles keep a fixed
        // order.
        return groups
            .OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Id)
            .ToList();
    }

    /// <summary>
    /// The recording a group keeps. With separated versions only the members with the fewest
    /// version markers are considered; among them the best rank to half a point wins, then the
    /// lossless one, the higher bitrate, sample rate and bit depth, the larger file, and the
    /// path.
    /// </summary>
    internal static DupSong Best(
        IReadOnlyList<DupSong> members,
        IReadOnlyDictionary<long, SongName> names,
        DuplicateOptions options)
    {
        // Length is measured against the longest member, not against the candidates, so a long
        // copy with extra version markers still penalises shorter ones.
        var longest = members.Max(m => m.SoundMs);
        IReadOnlyList<DupSong> candidates = members;

        if (options.SeparateVersions)
        {
            var fewest = members.Min(m => Notes(names[m.Id].Kinds));
            candidates = members.Where(m => Notes(names[m.Id].Kinds) == fewest).ToList();
        }

        return candidates
            .OrderByDescending(m => Math.Round(Rank(m, longest) * 2) / 2)
            .ThenByDescending(m => m.Lossless)
            .ThenByDescending(m => m.BitrateKbps ?? 0)
            .ThenByDescending(m => m.SampleRate ?? 0)
            .ThenByDescending(m => m.Bits ?? 0)
            .ThenByDescending(m => m.Size)
            .ThenBy(m => m.Path, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    internal static double Rank(DupSong song, int longestMs)
    {
        var shorter = longestMs - song.SoundMs;
        // Two points off per second beyond the allowance, capped at 30: a copy 5000 ms shorter
        // loses 2 × 3 = 6 points.
        var penalty = shorter > ShorterMs ? Math.Min(30.0, 2.0 * (shorter - ShorterMs) / 1000.0) : 0.0;
        // A missing score counts as 0, so an unscored copy only wins when no other copy is scored
        // above its penalty.
        return (song.Score ?? 0) - penalty;
    }

    /// <summary>
    /// Counts the set flags, one per version marker in the name.
    /// </summary>
    private static int Notes(VersionKinds kinds) => BitOperations.PopCount((uint)kinds);

    private static string KeepWhy(DupSong best)
    {
        var quality = Measure.QualityScore.RealQuality(best.BandwidthHz, best.Bandwidth, best.Extension, best.BitrateKbps);
        return "najbolja: ocena " + Score(best) + (quality is null ? "" : ", " + quality);
    }

    private static string DeleteWhy(DupSong weak, DupSong best)
    {
        var shorter = best.SoundMs - weak.SoundMs;
        if (shorter > ShorterMs)
        {
            return "isti snimak, kraći za " + (shorter / 1000.0).ToString("0", Sr) + " s";
        }

        var problems = weak.Problems;
        // Problems are only given as the reason when the weaker copy also scores lower; only their
        // first line is shown.
        if (!string.IsNullOrEmpty(problems) && (weak.Score ?? 0) < (best.Score ?? 0))
        {
            return "isti snimak, slabiji: " + Lower(problems.Split('\n')[0]);
        }

        if (Math.Round(weak.Score ?? 0) < Math.Round(best.Score ?? 0))
        {
            return $"isti snimak, ocena {Score(weak)} (najbolja {Score(best)})";
        }

        if (best.Lossless && !weak.Lossless)
        {
            return "isti snimak, ostaje fajl bez gubitaka";
        }

        // A kept copy with no higher bitrate means the copies are equal in quality.
        return (best.BitrateKbps ?? 0) <= (weak.BitrateKbps ?? 0)
            ? "isti snimak i isti kvalitet: ostaje jedna kopija"
            : $"isti snimak, ostaje {best.BitrateKbps} kbps";
    }

    private static string Score(DupSong song) => (song.Score ?? 0).ToString("0", Sr);

    private static string Lower(string text) =>
        text.Length > 0 ? char.ToLower(text[0], Sr) + text[1..].TrimEnd('.') : text;
}
