namespace JalneTec.RalriTia.DataModel
{
    /// <summary>
    /// A show record looked up by its short code.
    /// </summary>
    public interface ICodeRecord : IRecord
    {
        string? Code { get; set; }
        string? Name { get; set; }
    }
}
