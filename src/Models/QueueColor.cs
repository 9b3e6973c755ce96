namespace MiViCo.Models;

/// <summary>
/// The state a queued file is shown in: being worked on, encoded, or failed.
/// </summary>
public enum QueueColor
{
    Working,
    Success,
    Error
}
