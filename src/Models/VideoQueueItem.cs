using System.ComponentModel;
using System.Windows.Media;

namespace MiViCo.Models;

/// <summary>
/// One queued video file. The list shows its path in black on Background, which the window
/// recolours while the encoder works, so a change is announced to the binding.
/// </summary>
public sealed class VideoQueueItem(string path) : INotifyPropertyChanged
{
    private Brush _background = Brushes.White;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; } = path;

    public Brush Background
    {
        get => _background;
        set
        {
            _background = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Background)));
        }
    }
}
