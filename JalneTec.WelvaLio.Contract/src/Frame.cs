/*
 * A base frame holding a sync address and a list of DMX frames, which starts empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.WelvaLio.Contract
{
    public abstract class Frame
    {
        public int SyncAddress { get; set; }
        public List<DmxDataFrame> DmxData { get; set; }

        public Frame()
        {
            this.DmxData = new List<DmxDataFrame>();
        }

        /// <summary>
        /// An empty list counts as all black, and so does a list whose every frame is black.
        /// </summary>
        public bool IsAllBlack()
        {
            return this.DmxData.All(x => x.IsAllBlack());
        }
    }
}
