using System.Collections.Generic;

namespace MiViCo.Models;

/// <summary>
/// The choices of one run, as the window reads them. Choice options hold their canonical names;
/// ManualAudioSelection maps each queued file's full normal path to the stream indexes to keep.
/// </summary>
public sealed record EncodeOptions(
    string Codec,
    int Cq,
    string Preset,
    string Container,
    string Scale,
    string CustomWidth,
    string CustomHeight,
    bool ShrinkOnly,
    string CropMode,
    string ManualCrop,
    string AudioMode,
    string AudioTracksMode,
    IReadOnlyDictionary<string, int[]> ManualAudioSelection,
    string AudioBitrate,
    string SubtitleMode,
    string OutputMode,
    string OutputFolder,
    bool TempNetworkLocal,
    string Language);
