namespace JalneTec.RalriTia.BusinessObject.AuditModels
{
    /// <summary>
    /// Details stored with an audit entry
    /// </summary>
    public interface IAuditModel
    {
    }
}
