namespace JalneTec.RalriTia.Models;

/// <summary>
/// Holds a value edited in a settings list that is not stored in a config.
/// </summary>
public class BoolPlaceHolder
{
    public bool Value { get; set; }
}
