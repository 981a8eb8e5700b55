namespace JalneTec.RalriTia.BusinessObject.AuditModels
{
    public class DataEntity
    {
    }
}
