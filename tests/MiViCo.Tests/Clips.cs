using System.Text.Json;
using MiViCo.Services;

namespace MiViCo.Tests;

/// <summary>
/// Makes small clips with ffmpeg's own test sources in a temp folder, and reads files back with
/// ffprobe.
/// </summary>
public sealed class Clips : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("mivico-").FullName;

    /// <summary>
    /// A lossless clip (so that an encode saves bytes) of the given frame size with one sine audio track a language; pad puts the picture
    /// into a larger black frame (width:height:x:y), subtitles adds one text track a language.
    /// </summary>
    public async Task<string> MakeAsync(string name, string size = "320x180", string? pad = null, int seconds = 2, string[]? audio = null, string[]? subtitles = null)
    {
        audio ??= ["ger", "eng"];
        subtitles ??= [];
        var args = new List<string> { "-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc=size={size}:rate=25:duration={seconds}" };
        foreach (var _ in audio)
            args.AddRange(["-f", "lavfi", "-i", $"sine=f=440:duration={seconds}"]);
        foreach (var language in subtitles)
        {
            var srt = Path.Combine(Folder, language + ".srt");
            await File.WriteAllTextAsync(srt, $"1\n00:00:00,000 --> 00:00:01,000\n{language}\n");
            args.AddRange(["-i", srt]);
        }
        for (var i = 0; i <= audio.Length + subtitles.Length; i++)
            args.AddRange(["-map", $"{i}"]);
        for (var i = 0; i < audio.Length; i++)
            args.AddRange([$"-metadata:s:a:{i}", $"language={audio[i]}"]);
        for (var i = 0; i < subtitles.Length; i++)
            args.AddRange([$"-metadata:s:s:{i}", $"language={subtitles[i]}"]);
        if (pad is not null)
            args.AddRange(["-vf", "pad=" + pad]);
        var path = Path.Combine(Folder, name);
        args.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-qp", "0", "-c:a", "aac", "-c:s", "srt", path]);
        var result = await FfmpegTools.RunAsync(FfmpegTools.Ffmpeg, args);
        Assert.True(result.ExitCode == 0, result.Error);
        return path;
    }

    /// <summary>Each stream of the file as "type codec widthxheight language".</summary>
    public static async Task<List<string>> StreamsAsync(string file)
    {
        var result = await FfmpegTools.RunAsync(FfmpegTools.Ffprobe, ["-v", "error", "-show_entries", "stream=codec_type,codec_name,width,height:stream_tags=language", "-of", "json", file]);
        Assert.True(result.ExitCode == 0, result.Error);
        using var json = JsonDocument.Parse(result.Output);
        return json.RootElement.GetProperty("streams").EnumerateArray().Select(s =>
        {
            string Get(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v.ToString() : "";
            var size = s.TryGetProperty("width", out var w) ? $" {w}x{Get(s, "height")}" : "";
            return $"{Get(s, "codec_type")} {Get(s, "codec_name")}{size} {Get(s.TryGetProperty("tags", out var t) ? t : default, "language")}".TrimEnd();
        }).ToList();
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
