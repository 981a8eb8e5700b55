/*
 * A debug record tracing where a frame came from. Records nest through Inner, and Description
 * renders a record as text and then recurses into each inner record, so a chain reads from outer
 * to inner joined by arrows. A record can be built fresh, copied and marked as last data, or
 * copied fully including its paused flag and inner list.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.WelvaLio.Contract
{
    public class DmxDebugData
    {
        public string PlayerId { get; set; }
        public long PlayPosition { get; set; }
        public long FilePosition { get; set; }
        public double? Dimmer { get; set; }

        public bool IsLastData { get; set; }

        public bool Paused { get; set; }

        public List<DmxDebugData> Inner { get; private set; }

        public string Description
        {
            get
            {
                string desc = string.Empty;
                if (this.PlayerId != null)
                {
                    // Integer division, for example FilePosition 1416 gives (1416 - 24) / 696 = 2.
                    // Values below 720 give 0.
                    long frameNr = (FilePosition - 24) / 696;
                    desc = $"{this.PlayerId}/{this.PlayPosition} ({this.FilePosition}:{frameNr})";
                }
                if (Dimmer.HasValue)
                {
                    // P1 formats as a percent with one decimal, so 0.5 renders as about 50.0 %.
                    // This text is appended without a leading space.
                    desc += $"Dim: {this.Dimmer:P1}";
                }
                if (IsLastData)
                {
                    desc += " (Last)";
                }
                if (Paused)
                {
                    desc += " [PAUSE]";
                }
                // Each inner Description is itself recursive, so deeper nesting is flattened into
                // one line.
                if (this.Inner != null)
                {
                    foreach (var i in this.Inner)
                    {
                        desc += " -> " + i.Description;
                    }
                }
                return desc;
            }
        }

        public DmxDebugData(string playerId, long playPosition, long filePosition)
        {
            this.PlayerId = playerId;
            this.PlayPosition = playPosition;
            this.FilePosition = filePosition;
        }

        /// <summary>
        /// A null source is allowed and leaves every field at its default. Paused and Inner are
        /// never taken from the source here.
        /// </summary>
        public DmxDebugData(DmxDebugData source, bool isLastData)
        {
            if (source != null)
            {
                this.PlayerId = source.PlayerId;
                this.PlayPosition = source.PlayPosition;
                this.FilePosition = source.FilePosition;
                this.Dimmer = source.Dimmer;
            }
            this.IsLastData = isLastData;
        }

        /// <summary>
        /// The source must not be null. ToList makes a new list, but it holds the same inner record
        /// objects.
        /// </summary>
        public DmxDebugData(DmxDebugData source)
        {
            this.PlayerId = source.PlayerId;
            this.PlayPosition = source.PlayPosition;
            this.FilePosition = source.FilePosition;
            this.Dimmer = source.Dimmer;
            this.IsLastData = source.IsLastData;
            this.Paused = source.Paused;
            if (source.Inner != null)
            {
                this.Inner = source.Inner.ToList();
            }
        }

        /// <summary>
        /// Null records are ignored, and the list is created only on the first add, so Inner stays
        /// null until then.
        /// </summary>
        public void AddInner(DmxDebugData debugData)
        {
            if (debugData != null)
            {
                if (this.Inner == null)
                {
                    this.Inner = new List<DmxDebugData>();
                }
                this.Inner.Add(debugData);
            }
        }

        public void SetPaused(bool playerPaused)
        {
            this.Paused = playerPaused;
        }
    }
}
