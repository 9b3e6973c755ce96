/*
 * Checks Localization.Translate's language and key fallbacks with named placeholder filling, and
 * PathTools.BuildOutputFileName's cap at 255 characters.
 */
using MiViCo.Services;

namespace MiViCo.Tests;

public class RulesTests
{
    [Fact]
    public void TranslateFallsBackToGermanThenToTheKeyAndFillsPlaceholders()
    {
        Assert.Equal("Ready", Localization.Translate("EN", "ready"));
        // "EN" above and "xx" here show that language codes match regardless of case and that an
        // unknown one falls back to German.
        Assert.Equal("Bereit", Localization.Translate("xx", "ready"));
        Assert.Equal("no_such_key", Localization.Translate("en", "no_such_key"));
        Assert.Equal("Audio analysis: 3 / 10 – a.mkv", Localization.Translate("en", "audio_analysis_running", ("index", 3), ("total", 10), ("file", "a.mkv")));
        // A null value becomes empty text, while an argument that is never passed leaves its
        // {file} placeholder as is.
        Assert.Equal("Audio analysis: 3 /  – {file}", Localization.Translate("en", "audio_analysis_running", ("index", 3), ("total", null!)));
    }

    [Fact]
    public void OutputFileNameIsCutTo255WithAMarkerThatKeepsSourcesApart()
    {
        Assert.Equal("clip_mivico.mp4", PathTools.BuildOutputFileName("/videos/clip.mkv", "_mivico.mp4"));

        var first = PathTools.BuildOutputFileName("/videos/" + new string('a', 300) + "1.mkv", "_mivico.mp4");
        var second = PathTools.BuildOutputFileName("/videos/" + new string('a', 300) + "2.mkv", "_mivico.mp4");

        // The stem is cut to 235 characters, followed by "~", 8 hex digits and the 11-character
        // suffix: 235 + 1 + 8 + 11 = 255.
        Assert.Equal(255, first.Length);
        Assert.Matches("^a{235}~[0-9A-F]{8}_mivico\\.mp4$", first);
        // Both stems share the same first 235 characters, so only the hex marker keeps the two
        // names apart.
        Assert.NotEqual(first, second);
    }
}
