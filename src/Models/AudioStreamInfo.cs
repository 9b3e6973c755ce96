namespace MiViCo.Models;

/// <summary>
/// One audio stream as ffprobe reports it. StreamIndex is the stream's index in the file,
/// AudioOrdinal its 0-based place among the audio streams; BitRate is in bit/s, 0 when unknown.
/// </summary>
public sealed record AudioStreamInfo(int StreamIndex, int AudioOrdinal, string Language, string Codec, string ChannelLayout, int Channels, long BitRate, string Title);
