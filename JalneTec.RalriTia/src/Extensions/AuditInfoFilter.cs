using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;

using Microsoft.AspNetCore.Mvc.Filters;

using System.Security.Claims;

namespace JalneTec.RalriTia.Extensions
{
    /// <summary>
    /// Services/Filters are referenced by controller the AuditInfoFilter attribute and then set the audit info on the DataManager instance so it can be used for logging.
    /// </summary>
    // Add this filter type so services can use it
    internal class AuditInfoFilter : IActionFilter
    {
        private readonly IStorageManager storageManager;
        private readonly IDataManager dataManager;
        private readonly AuditSources auditSource;

        /// <summary>
        /// The audit source defaults to UserWeb when the filter is created without one.
        /// </summary>
        public AuditInfoFilter(IStorageManager storageManager, IDataManager dataManager, AuditSources auditSource = AuditSources.UserWeb)
        {
            this.auditSource = auditSource;
            this.storageManager = storageManager;
            this.dataManager = dataManager;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            // Null when the connection has no remote address, so both managers may receive a null
            // IP.
            var userIpAddress = context.HttpContext.Connection.RemoteIpAddress?.ToString();


            int? userId = null;
            var user = context.HttpContext.User;
            // Anonymous requests keep userId null and are still recorded with source and IP.
            if (user != null && user.Identity.IsAuthenticated)
            {
                var username = user.Identity.Name;
                string usrPrefix = "USR";
                // Only names of the form "USR<number>" yield an id, e.g. "USR42" gives 42; a
                // non-numeric suffix makes int.Parse throw and fails the request.
                if (username.StartsWith(usrPrefix))
                    userId = int.Parse(username.Substring(usrPrefix.Length));
                // The user id is stored in the user's name
            }

            // pass the user info into the storage manager
            storageManager.SetAuditInfo(userId, auditSource, userIpAddress);
            // pass the user info into the data manager for logging
            dataManager.SetAuditInfo(userId, auditSource, userIpAddress);
        }

        public void OnActionExecuted(ActionExecutedContext context) { }
    }
}
