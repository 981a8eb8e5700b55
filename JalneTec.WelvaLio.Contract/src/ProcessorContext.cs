/*
 * Carries a processor's logger, source file name, untyped request and result objects, and whether
 * sync frames exist along with the first one's timestamp.
 */
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio.Contract
{
    public class ProcessorContext
    {
        public ILogger Log { get; set; }

        public string SourceFilename { get; set; }

        public object RequestObject { get; set; }

        public object ResultObject { get; set; }

        public Milliseconds? FirstSyncTimestampMS { get; set; }

        public bool HasSyncFrames { get; set; }
    }
}
