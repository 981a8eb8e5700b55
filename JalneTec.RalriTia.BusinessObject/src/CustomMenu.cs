using System;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// A custom menu; its content is the JSON of the setting row, the ids and flags come from the row.
    /// </summary>
    public class CustomMenu
    {
        public int CustomMenuId { get; set; }
        public bool Enabled { get; set; }
        public bool OnlyAdmin { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public int? CreatedUserId { get; set; }
        [JsonIgnore]
        public bool IsSaved { get; set; }
    }
}
