using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiViCo.Models;

namespace MiViCo.Services;

/// <summary>
/// Encodes a queue of files with ffmpeg, one after another, off the UI thread. It reports only
/// through the callbacks, which may be called from any thread.
/// </summary>
public sealed class EncoderService(EncoderCallbacks callbacks)
{
    /// <summary>The codec a failed file is tried once more with.</summary>
    private const string SafeCodec = "H.264 CPU sicher";
    /// <summary>Keeps the output's name apart from its source's, so no source is overwritten.</summary>
    private const string OutputSuffix = "_mivico";
    /// <summary>NVENC's presets p1 (fastest) to p7 (slowest) mapped onto x264/x265 preset names.</summary>
    private static readonly string[] CpuPresets = ["ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow"];
    private static readonly Dictionary<string, int> ScaleHeights = new() { ["4K / 2160p"] = 2160, ["1080p"] = 1080, ["720p"] = 720, ["480p"] = 480 };

    private CancellationTokenSource? _cancel;
    private Task? _run;
    private string _language = "de";
    // Progress of the run: the queue's duration, that of its files already done and that of the
    // file being encoded, in seconds; then what ffmpeg last reported.
    private double _total, _before, _duration, _position, _fps, _speed;

    public bool Running { get; private set; }

    public Task EncodeAsync(string[] files, EncodeOptions options)
    {
        Running = true;
        _language = options.Language;
        var cancel = _cancel = new CancellationTokenSource();
        callbacks.StartEnabled?.Invoke(false);
        callbacks.StopEnabled?.Invoke(true);
        return _run = Task.Run(() => RunAsync(files, options, cancel.Token));
    }

    /// <summary>
    /// Ends the running ffmpeg with its children and waits briefly until the run has deleted the
    /// partial output, so that closing the window leaves none behind. The run ends without Finished.
    /// </summary>
    public void Stop()
    {
        if (!Running)
            return;
        _cancel?.Cancel();
        _run?.Wait(TimeSpan.FromSeconds(10));
    }

    private string T(string key, params (string Name, object Value)[] values) => Localization.Translate(_language, key, values);

    private async Task RunAsync(string[] files, EncodeOptions o, CancellationToken cancel)
    {
        var failed = new List<string>();
        long saved = 0;
        var done = 0;
        try
        {
            callbacks.Saved?.Invoke(0);
            callbacks.Failed?.Invoke(0);
            callbacks.TotalLabel?.Invoke(0, files.Length);
            var durations = new double[files.Length];
            for (var i = 0; i < files.Length; i++)
            {
                callbacks.Status?.Invoke(T("analyzing_files", ("index", i + 1), ("total", files.Length), ("file", Path.GetFileName(files[i]))));
                durations[i] = (await FfmpegTools.ProbeVideoAsync(files[i], cancel)).Duration;
            }

            (_total, _before) = (durations.Sum(), 0);
            for (var i = 0; i < files.Length; i++)
            {
                callbacks.ListColor?.Invoke(i, QueueColor.Working);
                _duration = durations[i];
                var fileSaved = await EncodeFileAsync(files[i], o, cancel);
                _before += durations[i];
                if (fileSaved is long bytes)
                {
                    saved += bytes;
                    callbacks.ListColor?.Invoke(i, QueueColor.Success);
                    callbacks.Saved?.Invoke(saved);
                    callbacks.TotalLabel?.Invoke(++done, files.Length);
                }
                else
                {
                    failed.Add(files[i]);
                    callbacks.ListColor?.Invoke(i, QueueColor.Error);
                    callbacks.Failed?.Invoke(failed.Count);
                    callbacks.Status?.Invoke($"{T("error_file")}: {Path.GetFileName(files[i])}");
                }
            }

            callbacks.CurrentProgress?.Invoke(100);
            callbacks.TotalProgress?.Invoke(100);
            callbacks.Status?.Invoke(T("finished"));
            AppLog.Write($"Run finished: done={done} | failed={failed.Count} | saved={PathTools.FormatMb(saved)}");
            End();
            callbacks.Finished?.Invoke(failed.Count > 0, saved, failed);
        }
        catch (Exception ex)
        {
            var stopped = ex is OperationCanceledException;
            AppLog.Write(stopped ? "Run stopped" : $"ERROR: run | {ex}");
            callbacks.Status?.Invoke(stopped ? T("ready") : ex.Message);
            End();
        }
    }

    private void End()
    {
        Running = false;
        callbacks.StartEnabled?.Invoke(true);
        callbacks.StopEnabled?.Invoke(false);
    }

    /// <summary>
    /// Encodes one file, and once more with the safe codec when that fails. Returns the bytes saved,
    /// or null when both attempts failed; a partial output is deleted then, and when stopped.
    /// </summary>
    private async Task<long?> EncodeFileAsync(string source, EncodeOptions o, CancellationToken cancel)
    {
        var name = Path.GetFileName(source);
        var folder = o.OutputMode == "Fester Zielordner" && !string.IsNullOrWhiteSpace(o.OutputFolder) ? o.OutputFolder : Path.GetDirectoryName(PathTools.SafeNormalPath(source))!;
        var output = PathTools.LongPath(Path.Combine(folder, PathTools.BuildOutputFileName(source, OutputSuffix + "." + o.Container)));
        var input = PathTools.LongPath(source);
        var target = output;
        string? written = null;
        // A source on a network path is copied to the local temp folder and encoded there.
        var temp = o.TempNetworkLocal && PathTools.IsNetworkPath(source) ? Path.Combine(Path.GetTempPath(), "MiViCo", Guid.NewGuid().ToString("N")) : null;
        var ok = false;
        try
        {
            if (temp is not null)
            {
                Directory.CreateDirectory(temp);
                var local = Path.Combine(temp, "source" + Path.GetExtension(source));
                await using (var from = File.OpenRead(input))
                await using (var to = File.Create(local))
                    await from.CopyToAsync(to, cancel);
                input = local;
                target = PathTools.LongPath(Path.Combine(temp, Path.GetFileName(output)));
            }

            var crop = o.CropMode == "Manuell" ? o.ManualCrop.Trim() : string.Empty;
            if (o.CropMode == "Automatisch pro Datei")
            {
                callbacks.Status?.Invoke(T("crop_analysis_file", ("file", name)));
                crop = await FfmpegTools.DetectCropAsync(input, 40, cancel);
                callbacks.CropResult?.Invoke(crop.Length > 0 ? T("current_crop", ("crop", crop)) : T("current_no_crop"));
            }

            // Null maps every audio track.
            int[]? audio = null;
            if (o.AudioTracksMode == "Bevorzugte Sprache")
            {
                var index = FfmpegTools.GetPreferredAudioStreamIndex(await FfmpegTools.AnalyzeAudioStreamsAsync(input, cancel), o.Language);
                audio = index >= 0 ? [index] : [];
            }
            else if (o.AudioTracksMode == "Manuell auswählen")
                audio = o.ManualAudioSelection.TryGetValue(PathTools.FullNormalPath(source), out var chosen) ? chosen : [];

            callbacks.Status?.Invoke($"{T("current")}: {name}");
            for (var attempt = 0; attempt < 2 && !ok; attempt++)
            {
                var codec = attempt == 0 ? o.Codec : SafeCodec;
                if (attempt > 0)
                    callbacks.Status?.Invoke($"{T("retry")}: {name}");
                var args = BuildArguments(input, target, codec, o, crop, audio);
                AppLog.Write("ffmpeg " + string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));
                written = target;
                var result = await FfmpegTools.RunAsync(FfmpegTools.Ffmpeg, args, ReadProgress, cancel);
                ok = result.ExitCode == 0 && File.Exists(target);
                if (!ok)
                    AppLog.Write($"ERROR: ffmpeg exit {result.ExitCode} | {source} | {codec}{Environment.NewLine}{string.Join(Environment.NewLine, result.Error.TrimEnd().Split('\n').TakeLast(15))}");
            }
            if (!ok)
                return null;

            if (temp is not null)
                File.Move(target, output, true);
            var saved = new FileInfo(input).Length - new FileInfo(output).Length;
            AppLog.Write($"OK | {source} -> {output} | saved {PathTools.FormatMb(saved)}");
            return saved;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Write($"ERROR: {source} | {ex.Message}");
            ok = false;
            return null;
        }
        finally
        {
            if (!ok && written is not null)
                File.Delete(written);
            if (temp is not null)
                Directory.Delete(temp, true);
        }
    }
    private static List<string> BuildArguments(string input, string target, string codec, EncodeOptions o, string crop, int[]? audio)
    {
        var cq = o.Cq.ToString(CultureInfo.InvariantCulture);
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-nostats", "-loglevel", "error", "-progress", "pipe:1", "-i", input, "-map", "0:v:0" };
        if (audio is null)
            args.AddRange(["-map", "0:a?"]);
        else
            foreach (var index in audio)
                args.AddRange(["-map", $"0:{index}"]);
        if (o.SubtitleMode == "Kopieren")
            args.AddRange(["-map", "0:s?"]);
        else if (o.SubtitleMode == "Nur Deutsch")
            args.AddRange(["-map", "0:s:m:language:ger?", "-map", "0:s:m:language:deu?"]);

        // Crop comes before scale, so that the scale works on the picture that is kept.
        var filters = new List<string>();
        if (crop.Length > 0)
            filters.Add("crop=" + crop);
        if (ScaleFilter(o) is string scale)
            filters.Add(scale);
        if (filters.Count > 0)
            args.AddRange(["-vf", string.Join(",", filters)]);

        args.AddRange(["-c:v", FfmpegTools.EncoderOf(codec)]);
        if (FfmpegTools.IsNvenc(codec))
            args.AddRange(["-preset", o.Preset, "-rc", "vbr", "-cq", cq, "-b:v", "0"]);
        else
            args.AddRange(["-preset", CpuPresets[Math.Clamp(int.TryParse(o.Preset.TrimStart('p'), out var p) ? p - 1 : 5, 0, CpuPresets.Length - 1)], "-crf", cq]);
        if (codec == SafeCodec)
            args.AddRange(["-pix_fmt", "yuv420p"]);
        args.AddRange(o.AudioMode == "AAC konvertieren" ? ["-c:a", "aac", "-b:a", o.AudioBitrate] : ["-c:a", "copy"]);
        if (o.SubtitleMode != "Entfernen")
            args.AddRange(["-c:s", o.Container is "mp4" or "mov" ? "mov_text" : "copy"]);
        args.Add(target);
        return args;
    }

    /// <summary>
    /// The scale filter for the chosen size, or null to keep it. A preset height or a single custom
    /// side keeps the aspect; shrink only never makes a side larger than the input's.
    /// </summary>
    private static string? ScaleFilter(EncodeOptions o)
    {
        string Side(int value, string input) => o.ShrinkOnly ? $"'min({value},{input})'" : value.ToString(CultureInfo.InvariantCulture);
        if (ScaleHeights.TryGetValue(o.Scale, out var height))
            return $"scale=-2:{Side(height, "ih")}";
        var hasWidth = int.TryParse(o.CustomWidth.Trim(), out var width) && width > 0;
        var hasHeight = int.TryParse(o.CustomHeight.Trim(), out var customHeight) && customHeight > 0;
        if (o.Scale != "Benutzerdefiniert" || !hasWidth && !hasHeight)
            return null;
        return $"scale={(hasWidth ? Side(width, "iw") : "-2")}:{(hasHeight ? Side(customHeight, "ih") : "-2")}";
    }

    /// <summary>
    /// Turns ffmpeg's -progress lines into the progress, FPS, time and ETA callbacks; each block of
    /// values ends with a progress line.
    /// </summary>
    private void ReadProgress(string line)
    {
        var pair = line.Split('=', 2);
        if (pair.Length != 2)
            return;
        var number = double.TryParse(pair[1].Trim().TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        switch (pair[0])
        {
            case "out_time_us": _position = number / 1_000_000; break;
            case "fps": _fps = number; break;
            case "speed": _speed = number; break;
            case "progress":
                var position = Math.Clamp(_position, 0, _duration);
                callbacks.CurrentProgress?.Invoke(_duration > 0 ? position / _duration * 100 : 0);
                callbacks.TotalProgress?.Invoke(_total > 0 ? (_before + position) / _total * 100 : 0);
                callbacks.Fps?.Invoke($"{T("fps")}: {_fps:0}");
                callbacks.Time?.Invoke($"{T("time")}: {PathTools.FormatSeconds(position)}");
                callbacks.Eta?.Invoke($"{T("eta")}: {(_speed > 0 ? PathTools.FormatSeconds((_duration - position) / _speed) : "-")}");
                callbacks.TotalEta?.Invoke($"{T("total_eta")}: {(_speed > 0 ? PathTools.FormatSeconds((_total - _before - position) / _speed) : "-")}");
                break;
        }
    }
}
