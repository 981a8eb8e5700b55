/*
 * What a save returns: the record id, its code if it has one, and when it was created and last
 * changed; LastModified stays null on a newly inserted record.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    public class SaveData
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }

        public SaveData() { }

        public SaveData(int id, DateTimeOffset created, DateTimeOffset? lastModified)
        {
            Id = id;
            Created = created;
            LastModified = lastModified;
        }
    }
}
