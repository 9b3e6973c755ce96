/*
 * Runs the encoder end to end on real clips that Clips makes with ffmpeg, awaits the task
 * EncodeAsync returns, then checks the output files' streams through ffprobe and the callbacks the
 * encoder made. Callbacks records the calls as text in a concurrent queue, because the encoder
 * calls them from its background thread. xUnit makes a new instance for each test, so each test
 * has its own queue and progress signal. Options fills in a CPU H.264 encode to mp4 with no crop,
 * copied audio, the preferred track and subtitles removed.
 */
using System.Collections.Concurrent;
using MiViCo.Models;
using MiViCo.Services;

namespace MiViCo.Tests;

public class EncoderServiceTests
{
    /// <summary>Every callback the encoder makes, in order, as text.</summary>
    private readonly ConcurrentQueue<string> _calls = new();
    /// <summary>
    /// Completes on the first CurrentProgress call. RunContinuationsAsynchronously keeps the
    /// waiting test from resuming on the encoder's thread inside the callback.
    /// </summary>
    private readonly TaskCompletionSource _progress = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private EncoderCallbacks Callbacks() => new()
    {
        Status = s => _calls.Enqueue("status " + s),
        Fps = s => _calls.Enqueue(s),
        CropResult = s => _calls.Enqueue(s),
        CurrentProgress = _ => _progress.TrySetResult(),
        Failed = c => _calls.Enqueue($"failed {c}"),
        TotalLabel = (d, t) => _calls.Enqueue($"total {d}/{t}"),
        StartEnabled = b => _calls.Enqueue($"start {b}"),
        ListColor = (i, c) => _calls.Enqueue($"color {i} {c}"),
        Finished = (e, s, f) => _calls.Enqueue($"finished {e} {s > 0} [{string.Join(",", f.Select(Path.GetFileName))}]")
    };

    /// <summary>
    /// An empty outputFolder picks "Neben Original", so output lands beside the source. Language
    /// "en" makes the preferred track the eng one. Preset "p1" becomes CPU preset index 0,
    /// ultrafast.
    /// </summary>
    private static EncodeOptions Options(string outputFolder = "", string codec = "H.264 CPU sicher", string preset = "p1", string container = "mp4", string scale = "Original", string width = "", bool shrinkOnly = false, string crop = "Keine", string audio = "Kopieren", string tracks = "Bevorzugte Sprache", Dictionary<string, int[]>? manual = null, string subtitles = "Entfernen") =>
        new(codec, 30, preset, container, scale, width, "", shrinkOnly, crop, "", audio, tracks, manual ?? [], "128k", subtitles, outputFolder.Length > 0 ? "Fester Zielordner" : "Neben Original", outputFolder, false, "en");

    [Fact]
    public async Task RunOverTwoClipsCropsKeepsTheSmallerSizeConvertsAllTracksIntoTheFolder()
    {
        using var clips = new Clips();
        // The pad puts the 320x180 picture 30 rows down in a 320x240 black frame, so cropdetect
        // should settle on 320:180:0:30.
        var a = await clips.MakeAsync("a.mkv", pad: "320:240:0:30");
        var b = await clips.MakeAsync("b.mkv", pad: "320:240:0:30");
        var output = Directory.CreateDirectory(Path.Combine(clips.Folder, "out")).FullName;
        var encoder = new EncoderService(Callbacks());

        // "Alle Tonspuren" matches neither track branch, so audio stays null and 0:a? keeps both
        // tracks. With 480p and shrink only, the height is min(480,ih) on the cropped 180 rows,
        // which keeps 320x180.
        await encoder.EncodeAsync([a, b], Options(output, scale: "480p", shrinkOnly: true, crop: "Automatisch pro Datei", audio: "AAC konvertieren", tracks: "Alle Tonspuren"));

        foreach (var name in new[] { "a_mivico.mp4", "b_mivico.mp4" })
            Assert.Equal(["video h264 320x180 und", "audio aac ger", "audio aac eng"], await Clips.StreamsAsync(Path.Combine(output, name)));
        var calls = _calls.ToList();
        Assert.Contains("Current file: crop=320:180:0:30", calls);
        Assert.Contains("status Current: b.mkv", calls);
        Assert.Contains(calls, c => c.StartsWith("FPS: ", StringComparison.Ordinal));
        Assert.Equal(["color 0 Working", "color 0 Success", "color 1 Working", "color 1 Success"], calls.Where(c => c.StartsWith("color")));
        // The last TotalLabel is followed by the finished status, then End's StartEnabled(true),
        // then Finished. StopEnabled is not recorded.
        Assert.Equal(["total 2/2", "status Finished", "start True", "finished False True []"], calls.TakeLast(4));
        Assert.False(encoder.Running);
    }

    [Fact]
    public async Task FileThatIsNoVideoIsRetriedThenFailsRedAndIsLogged()
    {
        using var clips = new Clips();
        var broken = Path.Combine(clips.Folder, "broken.mp4");
        await File.WriteAllTextAsync(broken, "not a video");

        // Both attempts fail. The retry uses SafeCodec, which here is also the first codec, so the
        // logged codec name is the same for either attempt.
        await new EncoderService(Callbacks()).EncodeAsync([broken], Options());

        var calls = _calls.ToList();
        Assert.Contains("status Retry: broken.mp4", calls);
        Assert.Equal(["color 0 Working", "color 0 Error"], calls.Where(c => c.StartsWith("color")));
        Assert.Contains("failed 1", calls);
        Assert.Equal("finished True False [broken.mp4]", calls.Last());
        // No output is left behind, because the finally block deletes whatever was written.
        Assert.Equal(["broken.mp4"], Directory.GetFiles(clips.Folder).Select(Path.GetFileName));
        Assert.Contains($"ERROR: ffmpeg exit 1 | {broken} | H.264 CPU sicher", await File.ReadAllTextAsync(AppLog.FilePath));
    }

    [Fact]
    public async Task ManualSelectionKeepsJustTheCheckedTrack()
    {
        using var clips = new Clips();
        var clip = await clips.MakeAsync("tracks.mkv");
        // Clips maps its streams in input order: video 0, ger audio 1, eng audio 2. So [2] keeps
        // only eng. The key must be FullNormalPath, because that is how EncodeFileAsync looks it
        // up.
        var manual = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase) { [PathTools.FullNormalPath(clip)] = [2] };

        await new EncoderService(Callbacks()).EncodeAsync([clip], Options(container: "mkv", tracks: "Manuell auswählen", manual: manual));

        Assert.Equal(["video h264 320x180", "audio aac eng"], await Clips.StreamsAsync(Path.Combine(clips.Folder, "tracks_mivico.mkv")));
    }

    [Fact]
    public async Task PreferredTrackGermanSubtitlesAndCustomWidthBesideTheOriginal()
    {
        using var clips = new Clips();
        var clip = await clips.MakeAsync("subs.mkv", audio: ["ger", "eng"], subtitles: ["eng", "ger"]);

        // The eng track is at index 2. The subtitles get mov_text because the container is mp4. A
        // width of 160 alone gives scale=160:-2, so 320x180 becomes 160x90.
        await new EncoderService(Callbacks()).EncodeAsync([clip], Options(scale: "Benutzerdefiniert", width: "160", subtitles: "Nur Deutsch"));

        Assert.Equal(["video h264 160x90 und", "audio aac eng", "subtitle mov_text ger"], await Clips.StreamsAsync(Path.Combine(clips.Folder, "subs_mivico.mp4")));
    }

    [Fact]
    public async Task StopEndsTheRunAndLeavesNoOutput()
    {
        using var clips = new Clips();
        var clip = await clips.MakeAsync("long.mp4", seconds: 20);
        var output = Path.Combine(clips.Folder, "long_mivico.mp4");
        var encoder = new EncoderService(Callbacks());

        // Upscaling with the slowest CPU preset keeps ffmpeg busy long past the stop.
        var run = encoder.EncodeAsync([clip], Options(codec: "H.265 CPU", preset: "p7", scale: "4K / 2160p"));
        // This waits for ffmpeg's first progress block. The loop below then polls for up to 30
        // seconds until the partial output exists, so Stop is shown deleting a real file.
        await _progress.Task.WaitAsync(TimeSpan.FromSeconds(60));
        for (var i = 0; i < 300 && !File.Exists(output); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(output));
        encoder.Stop();
        // RunAsync catches the cancellation, so this await completes without throwing.
        await run;

        Assert.False(File.Exists(output));
        Assert.False(encoder.Running);
        Assert.DoesNotContain(_calls, c => c.StartsWith("finished"));
        Assert.Equal("start True", _calls.Last());
    }
}
