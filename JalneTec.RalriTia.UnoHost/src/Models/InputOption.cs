namespace JalneTec.RalriTia.Models;

/// <summary>
/// One choice of an options input: the value stored and the text shown.
/// </summary>
public record InputOption(object Value, string Text);
