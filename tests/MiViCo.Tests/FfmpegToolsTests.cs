/*
 * Runs FfmpegTools against short clips that each test builds through a disposable Clips instance.
 * The tests check the encoder list, the per-track audio analysis with interface-language
 * preference, and crop detection on letterboxed and full frames.
 */
using MiViCo.Services;

namespace MiViCo.Tests;

public class FfmpegToolsTests
{
    [Fact]
    public async Task CodecListHoldsTheCpuEncodersAndNoNvencWithoutAnNvidiaCard()
    {
        var codecs = await FfmpegTools.GetAvailableCodecsAsync();

        // The list is compared exactly, order included, so it only passes on a machine where no
        // NVENC entry is added.
        Assert.Equal(["H.264 CPU sicher", "H.265 CPU"], codecs);
    }

    [Fact]
    public async Task AudioAnalysisListsEachTrackAndPrefersTheInterfaceLanguage()
    {
        using var clips = new Clips();
        var clip = await clips.MakeAsync("tracks.mkv", audio: ["ger", "eng"]);

        var streams = await FfmpegTools.AnalyzeAudioStreamsAsync(clip);

        // Stream index counts every stream while the audio ordinal counts audio only, so with
        // stream 0 taken by another stream, "ger" is stream 1 but ordinal 0.
        Assert.Equal([(1, 0, "ger"), (2, 1, "eng")], streams.Select(s => (s.StreamIndex, s.AudioOrdinal, s.Language)));
        Assert.All(streams, s => Assert.Equal(("aac", "mono", 1), (s.Codec, s.ChannelLayout, s.Channels)));
        // "en" matches the "eng" tag and returns the stream index 2, not the audio ordinal 1.
        Assert.Equal(2, FfmpegTools.GetPreferredAudioStreamIndex(streams, "en"));
        Assert.Equal(1, FfmpegTools.GetPreferredAudioStreamIndex(streams, "de"));
        // No Italian track: the first one.
        Assert.Equal(1, FfmpegTools.GetPreferredAudioStreamIndex(streams, "it"));
        // An empty list yields -1 rather than a default index.
        Assert.Equal(-1, FfmpegTools.GetPreferredAudioStreamIndex([], "de"));
    }

    [Fact]
    public async Task CropDetectionFindsTheBordersAndNoneInAFullFrame()
    {
        using var clips = new Clips();
        var letterboxed = await clips.MakeAsync("letterboxed.mp4", pad: "320:240:0:30");
        var full = await clips.MakeAsync("full.mp4", size: "320x240");

        // The pad places the picture 30 rows down in a 320x240 frame, so the result is
        // width:height:x:y = 320:180:0:30.
        Assert.Equal("320:180:0:30", await FfmpegTools.DetectCropAsync(letterboxed, 40));
        // A frame without borders yields an empty string, not its full size.
        Assert.Equal("", await FfmpegTools.DetectCropAsync(full, 40));
    }
}
