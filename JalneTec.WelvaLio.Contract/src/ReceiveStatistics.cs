/*
 * Receive counters: the sequence error count and the object counts of two queues.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class ReceiveStatistics
    {
        public int SequenceErrors { get; set; }

        public int ObjectsInQueue1 { get; set; }

        public int ObjectsInQueue2 { get; set; }
    }
}
