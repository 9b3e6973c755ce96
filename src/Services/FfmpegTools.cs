using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MiViCo.Models;

namespace MiViCo.Services;

/// <summary>
/// Runs ffmpeg and ffprobe, taken from beside the program when they are there, else from PATH.
/// </summary>
public static class FfmpegTools
{
    public static string Ffmpeg => Find("ffmpeg");
    public static string Ffprobe => Find("ffprobe");

    /// <summary>
    /// The codec box's display names and the ffmpeg encoder each one stands for.
    /// </summary>
    public static readonly (string Name, string Encoder)[] Codecs =
    [
        ("H.265 NVENC", "hevc_nvenc"),
        ("H.264 NVENC", "h264_nvenc"),
        ("H.264 CPU sicher", "libx264"),
        ("H.265 CPU", "libx265")
    ];

    /// <summary>
    /// Interface language to the ISO 639-2 tags an audio stream of that language carries.
    /// </summary>
    private static readonly Dictionary<string, string[]> LanguageTags = new(StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = ["ger", "deu"], ["en"] = ["eng"], ["fr"] = ["fre", "fra"], ["es"] = ["spa"], ["it"] = ["ita"]
    };

    private static string Find(string name)
    {
        var local = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
        return File.Exists(local) ? local : name;
    }

    public static string EncoderOf(string codec) => Codecs.FirstOrDefault(x => x.Name == codec).Encoder ?? "libx264";

    public static bool IsNvenc(string codec) => EncoderOf(codec).EndsWith("_nvenc", StringComparison.Ordinal);

    /// <summary>
    /// ffmpeg lists the NVENC encoders even where no NVIDIA card is, so each one is listed only
    /// when a one-frame test encode with it works. The CPU encoders are always listed.
    /// </summary>
    public static async Task<List<string>> GetAvailableCodecsAsync()
    {
        var codecs = new List<string>();
        foreach (var (name, encoder) in Codecs)
        {
            if (!IsNvenc(name))
                codecs.Add(name);
            else if ((await TryRunAsync(Ffmpeg, ["-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=256x256:d=0.1", "-frames:v", "1", "-c:v", encoder, "-f", "null", "-"])).ExitCode == 0)
                codecs.Add(name);
        }
        return codecs;
    }

    public static async Task<List<AudioStreamInfo>> AnalyzeAudioStreamsAsync(string file, CancellationToken cancel = default)
    {
        var result = await RunAsync(Ffprobe, ["-v", "error", "-select_streams", "a", "-show_entries", "stream=index,codec_name,channel_layout,channels,bit_rate:stream_tags=language,title", "-of", "json", PathTools.LongPath(file)], cancel: cancel);
        var streams = new List<AudioStreamInfo>();
        if (result.ExitCode != 0)
        {
            AppLog.Write($"ERROR: ffprobe audio | {file} | {result.Error.Trim()}");
            return streams;
        }
        using var json = JsonDocument.Parse(result.Output);
        foreach (var s in json.RootElement.GetProperty("streams").EnumerateArray())
        {
            var tags = s.TryGetProperty("tags", out var t) ? t : default;
            streams.Add(new AudioStreamInfo(
                s.GetProperty("index").GetInt32(),
                streams.Count,
                Text(tags, "language"),
                Text(s, "codec_name"),
                Text(s, "channel_layout"),
                s.TryGetProperty("channels", out var c) ? c.GetInt32() : 0,
                long.TryParse(Text(s, "bit_rate"), out var rate) ? rate : 0,
                Text(tags, "title")));
        }
        AppLog.Write($"Audio analysis: {file} | tracks={streams.Count}");
        return streams;
    }

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v) ? v.ToString() : string.Empty;

    /// <summary>
    /// The stream index of the first stream in the interface language, else of the first stream,
    /// -1 when there is none.
    /// </summary>
    public static int GetPreferredAudioStreamIndex(IReadOnlyList<AudioStreamInfo> streams, string uiLanguage)
    {
        var tags = LanguageTags.TryGetValue(uiLanguage, out var t) ? t : [];
        var preferred = streams.FirstOrDefault(s => tags.Contains(s.Language, StringComparer.OrdinalIgnoreCase)) ?? streams.FirstOrDefault();
        return preferred?.StreamIndex ?? -1;
    }

    /// <summary>
    /// The duration in seconds and the frame size of the file's first video stream; zeros for what
    /// ffprobe cannot tell.
    /// </summary>
    public static async Task<(double Duration, int Width, int Height)> ProbeVideoAsync(string file, CancellationToken cancel = default)
    {
        var result = await RunAsync(Ffprobe, ["-v", "error", "-select_streams", "v:0", "-show_entries", "format=duration:stream=width,height", "-of", "json", PathTools.LongPath(file)], cancel: cancel);
        if (result.ExitCode != 0)
            return (0, 0, 0);
        using var json = JsonDocument.Parse(result.Output);
        var root = json.RootElement;
        var stream = root.TryGetProperty("streams", out var s) && s.GetArrayLength() > 0 ? s[0] : default;
        double.TryParse(root.TryGetProperty("format", out var f) ? Text(f, "duration") : "", NumberStyles.Float, CultureInfo.InvariantCulture, out var duration);
        int.TryParse(Text(stream, "width"), out var width);
        int.TryParse(Text(stream, "height"), out var height);
        return (duration, width, height);
    }

    /// <summary>
    /// Runs cropdetect over the first seconds of the file and returns the last crop it settled on
    /// as w:h:x:y, or an empty string when that is the whole frame or detection fails.
    /// </summary>
    public static async Task<string> DetectCropAsync(string file, int seconds, CancellationToken cancel = default)
    {
        var video = await ProbeVideoAsync(file, cancel);
        var result = await RunAsync(Ffmpeg, ["-hide_banner", "-nostdin", "-t", seconds.ToString(CultureInfo.InvariantCulture), "-i", PathTools.LongPath(file), "-vf", "cropdetect=round=2", "-an", "-sn", "-dn", "-f", "null", "-"], cancel: cancel);
        var last = result.Error.Split('\n').LastOrDefault(l => l.Contains("crop=", StringComparison.Ordinal));
        var crop = last is null ? string.Empty : last[(last.LastIndexOf("crop=", StringComparison.Ordinal) + 5)..].Trim();
        var parts = crop.Split(':');
        if (result.ExitCode != 0 || parts.Length != 4 || parts[0] == video.Width.ToString(CultureInfo.InvariantCulture) && parts[1] == video.Height.ToString(CultureInfo.InvariantCulture))
            crop = string.Empty;
        AppLog.Write($"Crop analysis: {file} | {(crop.Length > 0 ? crop : "none")}");
        return crop;
    }

    private static async Task<(int ExitCode, string Output, string Error)> TryRunAsync(string exe, IEnumerable<string> args)
    {
        try { return await RunAsync(exe, args); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return (-1, string.Empty, ex.Message); }
    }

    /// <summary>
    /// Runs a program to its end and returns its exit code and output. Each line of standard output
    /// is also handed to onOutputLine as it comes. Cancelling ends the program with its process tree
    /// and throws OperationCanceledException once it has exited.
    /// </summary>
    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string exe, IEnumerable<string> args, Action<string>? onOutputLine = null, CancellationToken cancel = default)
    {
        var info = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        cancel.ThrowIfCancellationRequested();
        using var process = new Process { StartInfo = info };
        var output = new StringBuilder();
        var error = new StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data is null) return; lock (output) output.AppendLine(e.Data); onOutputLine?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is null) return; lock (error) error.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (cancel.Register(() => { try { process.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { } }))
            await process.WaitForExitAsync();
        cancel.ThrowIfCancellationRequested();
        return (process.ExitCode, output.ToString(), error.ToString());
    }
}
