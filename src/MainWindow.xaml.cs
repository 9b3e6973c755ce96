/*
 * Runs the main window of a video conversion front end. It builds a queue of video files from
 * drag-and-drop and the file and folder dialogs, reads the encoding settings from the controls,
 * and passes the paths and settings to an EncoderService. The encoder reports back through the
 * callbacks built in CreateCallbacks, and Ui moves each of these onto the UI thread before it
 * touches a control. Localized choice boxes hold ChoiceItem objects whose Canonical value does not
 * change with the language, so settings are read and restored by that value and not by the label
 * shown. Any change to the queue discards the optional per-file audio analysis, and manual track
 * mode cannot start until a valid analysis exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiViCo.Models;
using MiViCo.Services;
using Microsoft.Win32;

namespace MiViCo;

public partial class MainWindow : Window
{
    /// <summary>
    /// SetListColor reads the index from the encoder's ListColor callback as a position in this
    /// collection. That works because StartButton_Click passes the paths to EncodeAsync in this
    /// same order.
    /// </summary>
    public ObservableCollection<VideoQueueItem> QueueItems { get; } = [];
    /// <summary>
    /// Only AnalyzeFilesButton_Click fills this collection, and ResetAudioAnalysis empties it
    /// whenever the queue gains or loses files. Each entry stores its source file path, so
    /// BuildManualAudioSelection can group the checked tracks by file.
    /// </summary>
    public ObservableCollection<AudioTrackChoice> AudioTrackChoices { get; } = [];
    private readonly EncoderService _encoder;
    /// <summary>
    /// Holds the normalized full paths of the queued files, compared without regard to case, so
    /// AddFile can reject duplicates. It has to be cleared together with QueueItems, or removed
    /// files could never be queued again.
    /// </summary>
    private readonly HashSet<string> _knownFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays true until the constructor finishes. The constructor's own SelectedItem assignments
    /// would otherwise fire the selection handlers, so RefreshLanguage and ApplyTheme are called
    /// once explicitly instead.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Falls back to "de" while LanguageBox has no string selected.
    /// </summary>
    private string Lang => LanguageBox.SelectedItem as string ?? "de";
    /// <summary>
    /// Becomes true only after an analysis has listed at least one track. While it is false,
    /// StartButton_Click refuses to start in manual track mode.
    /// </summary>
    private bool _audioAnalysisValid;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        // The callbacks are created before the encoder, so every progress report already has a UI
        // target.
        _encoder = new EncoderService(CreateCallbacks());
        LanguageBox.ItemsSource = Localization.Languages;
        LanguageBox.SelectedItem = "de";
        // Range(16, 25) yields the 25 CQ values 16 through 40, and 30 is preselected.
        CqBox.ItemsSource = Enumerable.Range(16, 25).ToArray();
        CqBox.SelectedItem = 30;
        PresetBox.ItemsSource = new[] { "p1", "p2", "p3", "p4", "p5", "p6", "p7" };
        PresetBox.SelectedItem = "p5";
        ContainerBox.ItemsSource = new[] { "mp4", "mkv", "mov" };
        ContainerBox.SelectedItem = "mp4";
        AudioBitrateBox.ItemsSource = new[] { "128k", "160k", "192k", "256k" };
        AudioBitrateBox.SelectedItem = "192k";
        // LanguageBox is already set to "de" at this point, so these labels come out in that
        // language. Each call selects the given canonical default.
        SetChoiceItems(ThemeBox, "theme", "Hell");
        SetChoiceItems(ScaleBox, "scale", "Original");
        SetChoiceItems(CropBox, "crop", "Keine");
        SetChoiceItems(AudioModeBox, "audio_mode", "Kopieren");
        SetChoiceItems(AudioTracksBox, "audio_tracks", "Bevorzugte Sprache");
        SetChoiceItems(SubtitleBox, "subtitle", "Entfernen");
        SetChoiceItems(OutputModeBox, "output_mode", "Neben Original");
        RefreshLanguage();
        ApplyTheme();
        UpdateWatermark();
        // The handlers react to user changes only after this point.
        _initializing = false;
        // Codecs are loaded asynchronously once the window has loaded, so CodecBox stays empty
        // until the query returns.
        Loaded += async (_, _) => await LoadCodecsAsync();
    }

    /// <summary>
    /// Every callback wraps its control update in Ui, so the encoder may report from any thread.
    /// </summary>
    private EncoderCallbacks CreateCallbacks() => new()
    {
        Status = s => Ui(() => StatusText.Text = s),
        Fps = s => Ui(() => FpsInfo.Text = s),
        Time = s => Ui(() => TimeInfo.Text = s),
        Eta = s => Ui(() => EtaInfo.Text = s),
        TotalEta = s => Ui(() => TotalEtaInfo.Text = s),
        CropResult = s => Ui(() => CropResultText.Text = s),
        CurrentProgress = v => Ui(() => CurrentProgress.Value = v),
        TotalProgress = v => Ui(() => TotalProgress.Value = v),
        Saved = b => Ui(() => SavedInfo.Text = T("saved") + ": " + PathTools.FormatMb(b)),
        Failed = c => Ui(() => FailedInfo.Text = $"{T("failed")}: {c}"),
        TotalLabel = (d, total) => Ui(() => TotalInfo.Text = $"{T("total")}: {d} / {total}"),
        StartEnabled = b => Ui(() => StartButton.IsEnabled = b),
        StopEnabled = b => Ui(() => StopButton.IsEnabled = b),
        ListColor = (i, c) => Ui(() => SetListColor(i, c)),
        Finished = (errors, saved, failed) => Ui(() => ShowFinishedPopup(errors, saved, failed))
    };

    /// <summary>
    /// On the UI thread the action runs at once. From any other thread it is queued with
    /// BeginInvoke without waiting, so the reporting thread is not blocked.
    /// </summary>
    private void Ui(Action action) { if (Dispatcher.CheckAccess()) action(); else Dispatcher.BeginInvoke(action); }
    /// <summary>
    /// The named values fill placeholders in the translated text, for example T("failed_count",
    /// ("count", 3)).
    /// </summary>
    private string T(string key, params (string Name, object Value)[] values) => Localization.Translate(Lang, key, values);
    /// <summary>
    /// Returns the fallback when nothing is selected or the selection is not a ChoiceItem.
    /// </summary>
    private static string Canonical(ComboBox box, string fallback) => box.SelectedItem is Localization.ChoiceItem item ? item.Canonical : fallback;

    private void SetChoiceItems(ComboBox box, string group, string canonical)
    {
        var items = Localization.Choices(Lang, group);
        box.ItemsSource = items;
        box.DisplayMemberPath = nameof(Localization.ChoiceItem.Label);
        // The previous choice is found again by its canonical value. If that value is not in the
        // group, the first item is used, and an empty group leaves nothing selected.
        box.SelectedItem = items.FirstOrDefault(x => x.Canonical == canonical) ?? items.FirstOrDefault();
    }

    private async Task LoadCodecsAsync()
    {
        var codecs = await FfmpegTools.GetAvailableCodecsAsync();
        CodecBox.ItemsSource = codecs;
        // "H.265 NVENC" is preferred when it is offered; otherwise the first codec returned is
        // used.
        CodecBox.SelectedItem = codecs.Contains("H.265 NVENC") ? "H.265 NVENC" : codecs[0];
    }

    private void RefreshLanguage()
    {
        // All canonical values are read before any box gets a new ItemsSource, because replacing
        // the items drops the selection. Each value is then selected again among the labels in the
        // new language.
        var theme = Canonical(ThemeBox, "Hell");
        var scale = Canonical(ScaleBox, "Original");
        var crop = Canonical(CropBox, "Keine");
        var audio = Canonical(AudioModeBox, "Kopieren");
        var tracks = Canonical(AudioTracksBox, "Bevorzugte Sprache");
        var subtitle = Canonical(SubtitleBox, "Entfernen");
        var output = Canonical(OutputModeBox, "Neben Original");
        SetChoiceItems(ThemeBox, "theme", theme);
        SetChoiceItems(ScaleBox, "scale", scale);
        SetChoiceItems(CropBox, "crop", crop);
        SetChoiceItems(AudioModeBox, "audio_mode", audio);
        SetChoiceItems(AudioTracksBox, "audio_tracks", tracks);
        SetChoiceItems(SubtitleBox, "subtitle", subtitle);
        SetChoiceItems(OutputModeBox, "output_mode", output);

        Title = T("title");
        TitleText.Text = T("title");
        LanguageText.Text = T("language");
        ThemeText.Text = T("theme");
        FilesButton.Content = T("files");
        FolderButton.Content = T("folder");
        ClearButton.Content = T("clear");
        AnalyzeFilesButton.Content = T("analyze_files_audio");
        CodecText.Text = T("codec");
        CqText.Text = T("cq");
        PresetText.Text = T("preset");
        FormatText.Text = T("format");
        ScaleGroup.Header = T("scale");
        ShrinkOnlyCheck.Content = T("shrink_only");
        WidthText.Text = T("width_short");
        HeightText.Text = T("height_short");
        CropGroup.Header = T("crop");
        CropHintText.Text = T("crop_hint");
        AnalyzeCropButton.Content = T("analyze_selected");
        CropLabelText.Text = T("crop_label");
        AudioGroup.Header = T("audio");
        AudioTracksText.Text = T("audio_tracks");
        AudioTrackHintText.Text = T("audio_manual_hint");
        AacText.Text = T("aac_label");
        SubtitleGroup.Header = T("subtitles");
        OutputGroup.Header = T("output");
        ChooseOutputButton.Content = T("choose_output");
        TempNetworkCheck.Content = T("network_local");
        CurrentFileText.Text = T("current_file");
        TotalProgressText.Text = T("total");
        StartButton.Content = T("start");
        StopButton.Content = T("stop");
        // The status text is replaced only when it is empty or shows the ready text in one of the
        // listed languages. This way a job message survives a language switch.
        if (string.IsNullOrWhiteSpace(StatusText.Text) || StatusText.Text is "Bereit" or "Ready" or "Prêt" or "Listo" or "Pronto") StatusText.Text = T("ready");
        FpsInfo.Text = T("fps") + ": -";
        TimeInfo.Text = T("time") + ": -";
        EtaInfo.Text = T("eta") + ": -";
        TotalEtaInfo.Text = T("total_eta") + ": -";
        SavedInfo.Text = T("saved") + ": 0.0 MB";
        FailedInfo.Text = T("failed") + ": 0";
        // The queue line falls back to "0 / count", so the done count from a run is not kept
        // across a language switch.
        UpdateQueueCount();
        if (AudioTrackPanel is not null)
            UpdateAudioTrackPanelState();
    }

    private void ApplyTheme()
    {
        // Only the canonical value "Dunkel" selects the dark palette; any other value gives the
        // light one. The theme switches by replacing each brush under the same key in the window's
        // Resources.
        var dark = Canonical(ThemeBox, "Hell") == "Dunkel";
        Resources["WindowBackgroundBrush"] = CreateBrush(dark ? "#0B1218" : "#EEF4F8");
        Resources["PanelBackgroundBrush"] = CreateBrush(dark ? "#111C24" : "#FFFFFF");
        Resources["CardBackgroundBrush"] = CreateBrush(dark ? "#111C24" : "#FFFFFF");
        Resources["CardAltBackgroundBrush"] = CreateBrush(dark ? "#16242E" : "#F7FAFC");
        Resources["InputBackgroundBrush"] = CreateBrush(dark ? "#0E171E" : "#F8FBFD");
        Resources["ForegroundBrush"] = CreateBrush(dark ? "#EDF6FA" : "#17212B");
        Resources["MutedForegroundBrush"] = CreateBrush(dark ? "#95A8B4" : "#657382");
        Resources["BorderBrush"] = CreateBrush(dark ? "#263945" : "#D7E2EA");
        Resources["AccentBrush"] = CreateBrush(dark ? "#19C2F1" : "#00AEEF");
        Resources["AccentHoverBrush"] = CreateBrush(dark ? "#2CCCF5" : "#009AD6");
        Resources["AccentDarkBrush"] = CreateBrush(dark ? "#0098C8" : "#007FAF");
        Resources["AccentSoftBrush"] = CreateBrush(dark ? "#143342" : "#DDF6FD");
        Resources["AccentTextBrush"] = CreateBrush(dark ? "#79E4FF" : "#007CA8");
        Resources["DangerBrush"] = CreateBrush(dark ? "#FF7A7A" : "#D94B4B");
        Resources["SuccessBrush"] = CreateBrush(dark ? "#4FD3A7" : "#20A779");
    }

    /// <summary>
    /// Ignored during construction, where RefreshLanguage is called directly.
    /// </summary>
    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_initializing) RefreshLanguage(); }
    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_initializing) ApplyTheme(); }
    private void AudioTracksBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || AudioTrackPanel is null)
            return;

        UpdateAudioTrackPanelState();
    }

    private void UpdateAudioTrackPanelState()
    {
        // The track panel is shown and enabled only in "Manuell auswählen" mode. In that mode the
        // hint shows while no tracks are listed, and the scroll list shows once there are tracks.
        var manual = Canonical(AudioTracksBox, "Bevorzugte Sprache") == "Manuell auswählen";
        AudioTrackPanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        AudioTrackPanel.IsEnabled = manual;

        if (!manual)
            return;

        var hasTracks = AudioTrackChoices.Count > 0;

        AudioTrackHintText.Visibility = hasTracks
            ? Visibility.Collapsed
            : Visibility.Visible;

        AudioTrackScrollViewer.Visibility = hasTracks
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".avi", ".mov", ".m4v", ".webm"];

    /// <summary>
    /// The extension check ignores case, so "CLIP.MKV" counts as a video, while a path with no
    /// extension never does.
    /// </summary>
    private static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private void AddPath(string path)
    {
        try
        {
            // An existing video file is queued directly. A folder is searched recursively, and
            // only its video files are queued.
            if (PathTools.FileExists(path) && IsVideo(path))
                AddFile(path);
            else if (PathTools.DirectoryExists(path))
                foreach (var file in PathTools.EnumerateFilesRecursive(path))
                    if (IsVideo(file))
                        AddFile(file);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than shown. Files queued before the failure stay in the
            // queue, and the count and watermark are still updated below.
            AppLog.Write($"ERROR: add path | {path} | {ex}");
        }
        UpdateQueueCount();
        UpdateWatermark();
    }

    private void AddFile(string path)
    {
        var normal = PathTools.FullNormalPath(path);
        // HashSet.Add returns false for a path already known, so a file reached twice, even
        // through a differently written path, is queued once. The audio analysis is reset only
        // when a file was actually added.
        if (_knownFiles.Add(normal))
        {
            QueueItems.Add(new VideoQueueItem(normal));
            ResetAudioAnalysis();
        }
    }

    private void ResetAudioAnalysis()
    {
        _audioAnalysisValid = false;
        AudioTrackChoices.Clear();
        if (AudioTrackPanel is not null)
            UpdateAudioTrackPanelState();
    }

    /// <summary>
    /// Only file drops are accepted, shown as a copy. Marking the event handled stops child
    /// controls from overriding the effect.
    /// </summary>
    private void QueueDropSurface_PreviewDragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }
    /// <summary>
    /// Each dropped path may be a file or a folder, and AddPath handles both.
    /// </summary>
    private void QueueDropSurface_Drop(object sender, DragEventArgs e) { if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) foreach (var p in paths) AddPath(p); }
    /// <summary>
    /// AddPath checks the extension again, so a non-video file picked through "All files" is
    /// skipped without a message.
    /// </summary>
    private void FilesButton_Click(object sender, RoutedEventArgs e) { var d = new OpenFileDialog { Multiselect = true, Filter = "Video files|*.mp4;*.mkv;*.avi;*.mov;*.m4v;*.webm|All files|*.*" }; if (d.ShowDialog(this) == true) foreach (var p in d.FileNames) AddPath(p); }
    private void FolderButton_Click(object sender, RoutedEventArgs e) { var d = new OpenFolderDialog { Title = T("folder"), Multiselect = false }; if (d.ShowDialog(this) == true) AddPath(d.FolderName); }
    private void ClearButton_Click(object sender, RoutedEventArgs e) => ClearFiles();

    private void ClearFiles()
    {
        // Clearing _knownFiles and the audio analysis along with the items lets the same files be
        // added again later.
        QueueItems.Clear(); _knownFiles.Clear(); ResetAudioAnalysis(); CurrentProgress.Value = 0; TotalProgress.Value = 0;
        StatusText.Text = T("ready"); FpsInfo.Text = T("fps") + ": -"; EtaInfo.Text = T("eta") + ": -"; TotalEtaInfo.Text = T("total_eta") + ": -"; TimeInfo.Text = T("time") + ": -"; TotalInfo.Text = T("total") + ": 0 / 0"; FailedInfo.Text = T("failed") + ": 0"; SavedInfo.Text = T("saved") + ": 0.0 MB";
        UpdateWatermark();
    }

    /// <summary>
    /// The done count shows 0 because this runs outside an encoding run.
    /// </summary>
    private void UpdateQueueCount() => TotalInfo.Text = $"{T("total")}: 0 / {QueueItems.Count}";
    private void UpdateWatermark() => WatermarkImage.Visibility = QueueItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private async void AnalyzeFilesButton_Click(object sender, RoutedEventArgs e)
    {
        if (QueueItems.Count == 0)
        {
            StatusText.Text = T("no_files");
            return;
        }

        // Earlier results are dropped first, so an analysis that fails or finds nothing leaves
        // manual mode blocked.
        _audioAnalysisValid = false;
        AudioTrackChoices.Clear();

        // Queue-changing buttons and the drop surface stay disabled while awaiting ffprobe work,
        // so the queue cannot change under the loop, which reads the count only once.
        QueueDropSurface.AllowDrop = false;
        AnalyzeFilesButton.IsEnabled = false;
        FilesButton.IsEnabled = false;
        FolderButton.IsEnabled = false;
        ClearButton.IsEnabled = false;
        StartButton.IsEnabled = false;

        try
        {
            var total = QueueItems.Count;
            var found = 0;
            AppLog.Write($"Audio analysis button: files={total}");
            for (var fileIndex = 0; fileIndex < total; fileIndex++)
            {
                var file = QueueItems[fileIndex].Path;
                StatusText.Text = T("audio_analysis_running", ("index", fileIndex + 1), ("total", total), ("file", Path.GetFileName(file)));
                // Awaiting an empty action at Background priority lets the dispatcher render the
                // new status text before the probe starts.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

                var streams = await FfmpegTools.AnalyzeAudioStreamsAsync(file);
                // The stream the tools prefer for the current UI language starts checked.
                var preferredIndex = FfmpegTools.GetPreferredAudioStreamIndex(streams, Lang);

                foreach (var stream in streams)
                {
                    // Missing data is shown as "und" or "?". A missing layout falls back to the
                    // channel count, for example 6 gives "6ch".
                    var language = string.IsNullOrWhiteSpace(stream.Language) ? "und" : stream.Language;
                    var codec = string.IsNullOrWhiteSpace(stream.Codec) ? "?" : stream.Codec.ToUpperInvariant();
                    var layout = !string.IsNullOrWhiteSpace(stream.ChannelLayout)
                        ? stream.ChannelLayout
                        : stream.Channels > 0 ? $"{stream.Channels}ch" : "?";
                    // Converts bits per second to kb/s, for example 192000 gives "192 kb/s". It
                    // stays empty when the bitrate is unknown.
                    var bitrate = stream.BitRate > 0 ? $"{stream.BitRate / 1000L} kb/s" : string.Empty;
                    var titlePart = string.IsNullOrWhiteSpace(stream.Title) ? string.Empty : " | " + stream.Title;

                    // Empty parts are filtered out, so no doubled separators appear.
                    var extra = string.Join(" | ", new[] { language, codec, layout, bitrate }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));

                    // AudioOrdinal is zero-based but shown one-based, so the second audio track of
                    // a file reads "#2". StreamIndex, not the ordinal, is what
                    // BuildManualAudioSelection passes on.
                    AudioTrackChoices.Add(new AudioTrackChoice
                    {
                        FilePath = file,
                        StreamIndex = stream.StreamIndex,
                        AudioOrdinal = stream.AudioOrdinal,
                        Display = $"{Path.GetFileName(file)} | #{stream.AudioOrdinal + 1} | {extra}{titlePart}",
                        IsChecked = preferredIndex == stream.StreamIndex
                    });
                    found++;
                }
            }

            // The analysis counts as valid only when at least one track was found across all
            // files.
            _audioAnalysisValid = found > 0;
            UpdateAudioTrackPanelState();
            AppLog.Write($"Audio analysis UI done: files={total} | tracks={found}");
            StatusText.Text = found > 0
                ? T("audio_analysis_done", ("count", found), ("files", total))
                : T("audio_analysis_none");
        }
        catch (Exception ex)
        {
            AppLog.Write($"Audio analysis UI error: {ex}");
            StatusText.Text = T("audio_analysis_error");
        }
        finally
        {
            QueueDropSurface.AllowDrop = true;
            AnalyzeFilesButton.IsEnabled = true;
            FilesButton.IsEnabled = true;
            FolderButton.IsEnabled = true;
            ClearButton.IsEnabled = true;
            // Start is re-enabled only when no encoding run is active.
            StartButton.IsEnabled = !_encoder.Running;
        }
    }

    private async void AnalyzeCropButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection in the list, the first queued file is analyzed.
        var item = QueueList.SelectedItem as VideoQueueItem ?? QueueItems.FirstOrDefault();
        if (item is null)
        {
            StatusText.Text = T("no_files");
            return;
        }

        StatusText.Text = T("crop_analysis_running");
        var crop = await FfmpegTools.DetectCropAsync(item.Path, 40);
        // An empty or blank result means no crop was detected.
        if (!string.IsNullOrWhiteSpace(crop))
        {
            CropResultText.Text = T("crop_selected_found", ("crop", crop));
            StatusText.Text = T("crop_found", ("crop", crop));
        }
        else
        {
            CropResultText.Text = T("crop_selected_none");
            StatusText.Text = T("crop_none");
        }
    }
    private void ChooseOutputButton_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = T("choose_output"), Multiselect = false };
        if (d.ShowDialog(this) != true) return;
        OutputFolderText.Text = d.FolderName;
        // Picking a folder switches the output mode to "Fester Zielordner", rebuilding that list
        // in the current language.
        SetChoiceItems(OutputModeBox, "output_mode", "Fester Zielordner");
    }

    /// <summary>
    /// Every queued file gets an entry, with an empty array when none of its tracks is checked. The
    /// stream indexes are deduplicated and sorted ascending. Both sides of the comparison are
    /// normalized, so a choice matches its queue item however the path is written.
    /// </summary>
    private IReadOnlyDictionary<string, int[]> BuildManualAudioSelection()
    {
        var map = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in QueueItems.Select(x => PathTools.FullNormalPath(x.Path)))
        {
            map[file] = AudioTrackChoices
                .Where(x => x.IsChecked && PathTools.FullNormalPath(x.FilePath).Equals(file, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.StreamIndex)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
        }

        return map;
    }

    private EncodeOptions ReadOptions()
    {
        // Each fallback applies when its control has no usable selection. The arguments are
        // positional and must stay in the order of the EncodeOptions constructor.
        return new EncodeOptions(CodecBox.SelectedItem as string ?? "H.264 CPU sicher", CqBox.SelectedItem is int cq ? cq : 30, PresetBox.SelectedItem as string ?? "p5", ContainerBox.SelectedItem as string ?? "mp4", Canonical(ScaleBox, "Original"), CustomWidthBox.Text, CustomHeightBox.Text, ShrinkOnlyCheck.IsChecked == true, Canonical(CropBox, "Keine"), ManualCropBox.Text, Canonical(AudioModeBox, "Kopieren"), Canonical(AudioTracksBox, "Bevorzugte Sprache"), BuildManualAudioSelection(), AudioBitrateBox.SelectedItem as string ?? "192k", Canonical(SubtitleBox, "Entfernen"), Canonical(OutputModeBox, "Neben Original"), OutputFolderText.Text, TempNetworkCheck.IsChecked == true, Lang);
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (QueueItems.Count == 0)
        {
            StatusText.Text = T("no_files");
            return;
        }

        // Manual track mode needs a valid analysis and at least one checked track. Otherwise the
        // run does not start and the status explains why.
        if (Canonical(AudioTracksBox, "Bevorzugte Sprache") == "Manuell auswählen")
        {
            if (!_audioAnalysisValid)
            {
                StatusText.Text = T("audio_manual_needs_analysis");
                return;
            }

            if (!AudioTrackChoices.Any(x => x.IsChecked))
            {
                StatusText.Text = T("audio_manual_none");
                return;
            }
        }

        // The log is cleared at the start of each run, so after an error it shows only that run.
        AppLog.Clear();
        // The paths are copied into an array, so the encoder gets a fixed list in queue order.
        await _encoder.EncodeAsync(QueueItems.Select(x => x.Path).ToArray(), ReadOptions());
    }

    /// <summary>
    /// Stop only asks the encoder to halt; the status shows "stopping" until the encoder reports
    /// further.
    /// </summary>
    private void StopButton_Click(object sender, RoutedEventArgs e) { StatusText.Text = T("stopping"); _encoder.Stop(); }
    private void SetListColor(int index, QueueColor color)
    {
        // An index outside the current queue is ignored, for example after the queue has been
        // cleared.
        if (index < 0 || index >= QueueItems.Count)
            return;

        // Success gives green, Error gives red, and any other state gives light blue.
        string hex = color switch
        {
            QueueColor.Success => "#B6FCB6",
            QueueColor.Error => "#FFB3B3",
            _ => "#CCE5FF"
        };

        QueueItems[index].Background = CreateBrush(hex);
    }

    private void ShowFinishedPopup(bool hadErrors, long savedBytes, List<string> failedFiles)
    {
        if (hadErrors)
        {
            // Joins three paragraphs: the error notice, the failed count with the space saved, and
            // a closing note.
            var msg = string.Join("\n\n", T("done_errors"), T("failed_count", ("count", failedFiles.Count)) + "\n" + T("space_saved", ("saved", PathTools.FormatMb(savedBytes))), T("done_error_note"));
            MessageBox.Show(this, msg, T("done_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // On errors the log is opened, and the queue then keeps only the failed files for
            // another attempt.
            AppLog.Open();
            KeepOnlyFailedFiles(failedFiles);
            return;
        }

        var okMsg = T("done_success") + "\n\n" + T("space_saved", ("saved", PathTools.FormatMb(savedBytes)));
        MessageBox.Show(this, okMsg, T("done_title"), MessageBoxButton.OK, MessageBoxImage.Information);
        // A run without errors empties the queue and resets every counter.
        ClearFiles();
    }

    /// <summary>
    /// Rebuilds the queue and _knownFiles from the failed paths and marks each item red. The audio
    /// analysis is reset because the file set changed, and FailedInfo shows how many files remain.
    /// </summary>
    private void KeepOnlyFailedFiles(IEnumerable<string> failedFiles)
    {
        QueueItems.Clear();
        _knownFiles.Clear();
        ResetAudioAnalysis();

        foreach (var file in failedFiles)
        {
            _knownFiles.Add(file);
            QueueItems.Add(new VideoQueueItem(file)
            {
                Background = CreateBrush("#FFB3B3")
            });
        }

        CurrentProgress.Value = 0;
        TotalProgress.Value = 0;
        FpsInfo.Text = T("fps") + ": -";
        EtaInfo.Text = T("eta") + ": -";
        TotalEtaInfo.Text = T("total_eta") + ": -";
        TimeInfo.Text = T("time") + ": -";
        StatusText.Text = T("ready");
        TotalInfo.Text = $"{T("total")}: 0 / {QueueItems.Count}";
        SavedInfo.Text = T("saved") + ": 0.0 MB";
        FailedInfo.Text = $"{T("failed")}: {QueueItems.Count}";
        UpdateWatermark();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Closing still goes ahead; the encoder is only told to stop.
        _encoder.Stop();
    }

    /// <summary>
    /// ColorConverter parses a "#RRGGBB" string, for example "#FFB3B3", into the color of a new
    /// brush.
    /// </summary>
    internal static SolidColorBrush CreateBrush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
