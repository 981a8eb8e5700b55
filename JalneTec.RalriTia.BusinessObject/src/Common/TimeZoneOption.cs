/*
 * Immutable time zone choice: display name, id, priority and the zone itself.
 */
using System;

namespace JalneTec.RalriTia.Common
{
    public record TimeZoneOption(string Name, string Id, int Priority, TimeZoneInfo TimeZoneInfo);
}
