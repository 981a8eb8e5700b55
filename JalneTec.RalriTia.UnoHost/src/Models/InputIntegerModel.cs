namespace JalneTec.RalriTia.Models;

/// <summary>
/// What the integer input dialog shows; RealtimeUpdateAction gets each value while it is dialled.
/// </summary>
public class InputIntegerModel
{
    public string Title { get; set; } = string.Empty;

    public int InitialValue { get; set; }

    public int MinValue { get; set; }

    public int MaxValue { get; set; }

    public Action<int?>? RealtimeUpdateAction { get; set; }
}
