/*
 * Tests duplicate detection and the name normalization behind it. A louder copy of a tune must be
 * grouped with its original while a different tone is not. The test then checks that recording the
 * deletion removes the copy from the library and logs it in the deleted table. The second test
 * checks how Names builds artist and title keys from tags or file paths and how it flags version
 * kinds.
 */
using Calrenia.DN.Core.Duplicates;
using Xunit;

namespace Calrenia.DN.Tests;

public class DuplicateTests
{
    [Fact]
    public async Task LouderCopyIsFoundAndADifferentSongIsNot()
    {
        using var work = new Workspace();
        // 0.5 s of silence, 20 s of stepped tones and 0.5 s of silence, at amplitude 0.2.
        var tune = Wav.Tune(0.5, 20, 0.5, 0.2);
        var keep = work.Write("a.wav", tune);
        // Reads the left sample of each tune frame (4 bytes per frame after the 44-byte header)
        // and scales it by 1.5. Since 44 header bytes equal 11 frames, tune.Length / 4 - 11 is
        // exactly the tune's frame count.
        var copy = work.Write("zz kopija.wav", Wav.Make(tune.Length / 4 - 11, i => 1.5 * BitConverter.ToInt16(tune, 44 + i * 4) / 32767.0));
        // 21 s of a tone whose pitch cycles through 700, 1100 and 1500 Hz, changing every 7000
        // samples.
        work.Write("other.wav", Wav.Make(44100 * 21, i => 0.2 * Math.Sin(2 * Math.PI * (700 + 400 * (i / 7000 % 3)) * i / 44100)));
        var songs = await work.ScanAndMeasure();
        var store = new DuplicateStore(work.Database);

        var result = await new DuplicateFinder(store).FindAsync(songs.Select(s => s.Id).ToList(), null, new DuplicateOptions(), null, default);

        var group = Assert.Single(result.Groups);
        Assert.Equal(2, group.Members.Count);
        // The original is listed first and kept, and the louder copy is marked for deletion.
        Assert.Equal((keep, Decision.Keep), (group.Members[0].Song.Path, group.Members[0].Decision));
        Assert.Equal((copy, Decision.Delete), (group.Members[1].Song.Path, group.Members[1].Decision));

        // Recording the deletion must drop the song from the store and leave its path in the
        // deleted table.
        store.Deleted(group.Members[1].Song, group.Best, group.Members[1].Why, false);

        Assert.DoesNotContain(store.Songs(), s => s.Path == copy);
        using var connection = work.Database.Open();
        Assert.Equal(copy, Core.Data.Database.Scalar(connection, "SELECT path FROM deleted;"));
    }

    [Fact]
    public void NamesCompareSpellingsAndKnowVersions()
    {
        // Tags are null here, so artist and title come from the file name. The key must still
        // equal the tagged song's, while the Live marker sets a conflicting kind.
        var live = Names.Of(null, null, null, "/m/Artist – Song (Live).mp3");
        var plain = Names.Of("artist", "song", null, "/m/x.mp3");
        Assert.Equal((plain.ArtistKey, plain.TitleKey), (live.ArtistKey, live.TitleKey));
        Assert.Equal(VersionKinds.Live, Names.Conflict(live.Kinds, plain.Kinds));
        Assert.Equal("uživo", Names.Describe(VersionKinds.Live));

        // Diacritics, case and a "feat." part must not change the key.
        Assert.Equal(Names.Of("Đorđe Balašević", "Ćaletova Pesma", null, "x").Key, Names.Of("djordje balasevic feat. Neko", "caletova pesma", null, "y").Key);
        Assert.Equal(VersionKinds.Live, Names.Of("A", "B", "Live at Home", "x").Kinds);
        // A numbered generic title such as Intro yields an empty key.
        Assert.Equal("", Names.Of(null, null, null, "/m/01 - Intro.mp3").Key);
        Assert.True(Names.Generic("track12"));
        Assert.False(Names.Generic("song"));
    }
}
