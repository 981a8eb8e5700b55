using System;
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// What a backup zip holds (its backup.json entry)
    /// </summary>
    public class BackupData
    {
        public BackupTypes BackupType { get; set; }
        public string? MachineName { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public List<SubItem>? Cues { get; set; }
        public List<SubItem>? Sounds { get; set; }
        public List<SubItem>? Timelines { get; set; }
        public List<SubItem>? Presets { get; set; }

        /// <summary>
        /// One cue, sound, timeline or preset: its JSON file in the zip, in a folder or at the root
        /// </summary>
        public class SubItem
        {
            public string Code { get; set; } = null!;
            public string? Name { get; set; }
            public string FileName { get; set; } = null!;
            public string? Folder { get; set; }
        }
    }
}
