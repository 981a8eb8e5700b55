/*
 * A file or folder entry with its size in bytes and the list of actions given for it.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class UserFile
    {
        public string Filename { get; set; } = null!;
        public bool IsFolder { get; set; }
        public long Bytes { get; set; }
        public List<FileActions> Actions { get; set; } = new();
    }
}
