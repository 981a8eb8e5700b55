using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.DataAccess
{
    public interface IDataManager : IServerOperations
    {
        void SetAuditInfo(int? userId, AuditSources source, string clientIP);
    }
}
