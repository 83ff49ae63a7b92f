using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

/// <summary>The program's own boot blocks (embedded resources) on new images.</summary>
public class BootBlockResourceTests
{
    [Fact]
    public void AtariStWithOwnBootSectorIsRecognisedAndItsClusterFreedAgain()
    {
        var st = BlankImage.AtariSt("TEST", true, 9);
        Assert.False(BlankImage.IsAtariRetroFluxer(st));
        BlankImage.InstallAtariRetroFluxerBoot(st);

        Assert.True(BlankImage.IsAtariRetroFluxer(st));
        Assert.Equal(0x1234, BlankImage.AtariBootSum(st));
        Assert.Contains(Fat(st, 0), e => e != 0);

        BlankImage.FreeAtariRetroFluxer(st);
        // The disk has no files, so no cluster may stay in use in either FAT.
        Assert.All(Fat(st, 0).Concat(Fat(st, 1)), e => Assert.Equal(0, e));
    }

    /// <summary>FAT12 entries of clusters 2 and up of FAT <paramref name="n"/> (5 sectors each
    /// after the boot sector, as BlankImage.AtariSt lays them out).</summary>
    private static IEnumerable<int> Fat(byte[] st, int n)
    {
        int fat = (1 + n * 5) * 512, clusters = (st.Length / 512 - 18) / 2;
        for (int c = 2; c < clusters + 2; c++)
        {
            int v = st[fat + c * 3 / 2] | st[fat + c * 3 / 2 + 1] << 8;
            yield return (c & 1) != 0 ? v >> 4 : v & 0xFFF;
        }
    }
}

/// <summary>The embedded English dictionary. Loc's language is global, so these tests run alone.</summary>
[CollectionDefinition(nameof(DictionaryTests), DisableParallelization = true)]
public class DictionaryCollection { }

[Collection(nameof(DictionaryTests))]
public class DictionaryTests
{
    [Fact]
    public void EnglishComesFromTheDictionaryAndUnknownTextStaysGerman()
    {
        Loc.SetLanguage("en");
        try
        {
            Assert.Equal("Cancel", Loc.Tr("Abbrechen"));
            // A TrF format with an argument, as BlankImage builds it for a wrong file size.
            var file = Path.Combine(Path.GetTempPath(), $"rf-boot-{Guid.NewGuid():N}.bb");
            File.WriteAllBytes(file, new byte[10]);
            try
            {
                var ex = Assert.Throws<InvalidDataException>(() => BlankImage.ReadBootFile(file, true));
                Assert.Equal("An Amiga boot block has 1024 bytes (or an ADF); the file has 10 bytes.", ex.Message);
            }
            finally { File.Delete(file); }
            // Multi-line: an entry of its own (with CRLF in the text), and one translated line by line.
            Assert.Equal("Yes = save first, then write\nNo = write without a backup\nCancel = change nothing",
                Loc.Tr("Ja = zuerst sichern, dann schreiben\r\nNein = ohne Sicherung schreiben\r\nAbbrechen = nichts ändern"));
            Assert.Equal("Read disk\nCancel", Loc.TrText("Diskette lesen\nAbbrechen"));

            Assert.Equal("Gibt es nicht im Wörterbuch", Loc.Tr("Gibt es nicht im Wörterbuch"));
            Assert.Contains("Gibt es nicht im Wörterbuch", Loc.Missing);
        }
        finally { Loc.SetLanguage("de"); }
    }
}
