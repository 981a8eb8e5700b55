/*
 * Send metrics: the total, dropped and full-queue packet counts, universe count, active time,
 * queue length, and two HdrHistogram histograms, SendStats and AgeStats.
 */
using System;
using HdrHistogram;

namespace JalneTec.WelvaLio.Contract
{
    public class SendStatistics
    {
        public long TotalPackets { get; set; }

        public HistogramBase SendStats { get; set; }

        public HistogramBase AgeStats { get; set; }

        public int UniverseCount { get; set; }

        public TimeSpan ActiveDuration { get; set; }

        public long DroppedPackets { get; set; }

        public long FullQueue { get; set; }

        public int QueueLength { get; set; }
    }
}
