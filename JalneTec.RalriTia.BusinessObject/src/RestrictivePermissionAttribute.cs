using System;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// Marks a permission that narrows access when granted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RestrictivePermissionAttribute : Attribute
    {
    }
}
