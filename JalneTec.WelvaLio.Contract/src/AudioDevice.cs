/*
 * Plain settable record for one audio device; nothing here validates or derives its values.
 */
using System;

namespace JalneTec.WelvaLio.Contract
{
    public class AudioDevice
    {
        public int Index { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Driver { get; set; }
    }
}
