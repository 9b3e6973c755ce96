namespace MiViCo.Models;

/// <summary>
/// One audio track of one queued file, offered for manual selection. StreamIndex is ffprobe's
/// index of the stream in the file, AudioOrdinal its 0-based place among the audio streams.
/// </summary>
public sealed class AudioTrackChoice
{
    public string FilePath { get; set; } = string.Empty;
    public int StreamIndex { get; set; }
    public int AudioOrdinal { get; set; }
    public string Display { get; set; } = string.Empty;
    public bool IsChecked { get; set; }
}
