namespace JalneTec.RalriTia.Models;

/// <summary>
/// What the decimal input dialog shows: the value dialled in steps of StepSize.
/// </summary>
public class InputDecimalModel
{
    public string Title { get; set; } = string.Empty;

    public double InitialValue { get; set; }

    public double MinValue { get; set; }

    public double MaxValue { get; set; }

    public double StepSize { get; set; }

    public int DecimalPlaces { get; set; }

    public string? Units { get; set; }
}
