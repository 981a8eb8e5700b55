namespace JalneTec.RalriTia.DataModel
{
    /// <summary>
    /// A soft-deletable row with creation and change stamps.
    /// </summary>
    public interface IRecord
    {
        DateTimeOffset Created { get; set; }
        DateTimeOffset? LastModified { get; set; }
        DateTimeOffset? Deleted { get; set; }
        int? CreatedUserId { get; set; }
    }
}
