/*
 * Obsolete user levels with fixed numbers: Standard 0, Admin 1, Operator 2.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    [Obsolete]
    public enum UserLevels
    {
        Standard = 0,
        Admin = 1,
        Operator = 2,
    }
}
