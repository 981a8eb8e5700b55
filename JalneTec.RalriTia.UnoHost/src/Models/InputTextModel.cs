namespace JalneTec.RalriTia.Models;

/// <summary>
/// What the text input dialog shows and accepts.
/// </summary>
public class InputTextModel
{
    public enum KeyboardTypes
    {
        HostEntry,
        IpAddress,
        Propercase,
        Integer,
    }

    public string Title { get; set; } = string.Empty;

    public string? InitialValue { get; set; }

    public KeyboardTypes? KeyboardType { get; set; }

    public string? HintText { get; set; }
}
