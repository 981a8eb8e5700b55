/*
 * Plain record of an API client: its ids, keys, a nullable approval flag, a remote-control flag
 * and the time it last connected.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Api
    {
        public int ApiId { get; set; }
        public string? Name { get; set; }
        public string? ApiKey { get; set; }
        public string? ClientKey { get; set; }
        public bool? Approved { get; set; }
        public bool RemoteControl { get; set; }
        public DateTimeOffset? LastConnect { get; set; }
    }
}
