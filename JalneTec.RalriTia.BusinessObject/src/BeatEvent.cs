/*
 * Immutable record of one beat: its number, the tempo in beats per minute and its timestamp, all
 * set once by the constructor.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    public class BeatEvent
    {
        public int BeatNumber { get; }
        public int Bpm { get; }
        public DateTimeOffset Timestamp { get; }

        public BeatEvent(int beatNumber, int bpm, DateTimeOffset timestamp)
        {
            BeatNumber = beatNumber;
            Bpm = bpm;
            Timestamp = timestamp;
        }
    }
}
