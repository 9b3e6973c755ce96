using System;
using System.Collections.Generic;

namespace MiViCo.Models;

/// <summary>
/// How the encoder reports to the window. Texts arrive ready to show, label included; the
/// progress values run from 0 to 100. Every member may be left unset.
/// </summary>
public sealed class EncoderCallbacks
{
    public Action<string>? Status { get; set; }
    public Action<string>? Fps { get; set; }
    public Action<string>? Time { get; set; }
    public Action<string>? Eta { get; set; }
    public Action<string>? TotalEta { get; set; }
    public Action<string>? CropResult { get; set; }
    public Action<double>? CurrentProgress { get; set; }
    public Action<double>? TotalProgress { get; set; }
    public Action<long>? Saved { get; set; }
    public Action<int>? Failed { get; set; }
    public Action<int, int>? TotalLabel { get; set; }
    public Action<bool>? StartEnabled { get; set; }
    public Action<bool>? StopEnabled { get; set; }
    public Action<int, QueueColor>? ListColor { get; set; }
    /// <summary>Had errors, saved bytes, the files that failed.</summary>
    public Action<bool, long, List<string>>? Finished { get; set; }
}
