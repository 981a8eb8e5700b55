/*
 * Accumulates network output statistics across repeated Update calls. Each call adds one sample of
 * send and queue-age 95th-percentile values, and the getters report their mean over all calls.
 * Each call also adds per-colour traffic-light counts, which are exposed as raw totals and as
 * fractions of the grand total. Every derived value returns 0 while nothing has been accumulated,
 * so it never divides by zero. AgeMS measures the time since construction, and ActiveDurationS
 * keeps the largest duration seen.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace JalneTec.WelvaLio.Contract
{
    public class NetworkHealth
    {
        /// <summary>
        /// Running sums of the per-call values and the number of Update calls; the getters divide
        /// the sums by this count.
        /// </summary>
        int outputCount;
        double send95pct;
        double age95pct;

        /// <summary>
        /// Starts at construction, so AgeMS is the object's lifetime in milliseconds.
        /// </summary>
        Stopwatch created = Stopwatch.StartNew();
        public double AgeMS
        {
            get
            {
                return this.created.Elapsed.TotalMilliseconds;
            }
        }

        public TrafficLights TrafficLight { get; set; }

        public double SendDuration95pctMS
        {
            get
            {
                if( this.outputCount <= 0)
                {
                    return 0;
                }
                // Mean over Update calls, for example samples 4 and 6 give 10 / 2 = 5.
                return this.send95pct / this.outputCount;
            }
        }

        public double QueueAge95pctMS
        {
            get
            {
                if (this.outputCount <= 0)
                {
                    return 0;
                }
                return this.age95pct / this.outputCount;
            }
        }

        public double TotalSendTimeMS { get; set; }

        public int TrafficLightRedCount { get; set; }
        public int TrafficLightYellowCount { get; set; }
        public int TrafficLightGreenCount { get; set; }

        public int TrafficLightTotal
        {
            get
            {
                return this.TrafficLightRedCount + this.TrafficLightYellowCount + this.TrafficLightGreenCount;
            }
        }

        public int UniverseCount { get; set; }

        public double ActiveDurationS { get; set; }

        public void Update(Dictionary<TrafficLights, int> input, double send95pct, double age95pct, double activeDurationS)
        {
            this.outputCount++;
            this.send95pct += send95pct;
            this.age95pct += age95pct;
            // Keeps the maximum rather than a sum, so a smaller later value is ignored.
            if (activeDurationS > this.ActiveDurationS)
            {
                this.ActiveDurationS = activeDurationS;
            }

            // A missing colour key leaves count at 0, so that colour adds nothing. Input must
            // contain only the colours wanted.
            input.TryGetValue(TrafficLights.Red, out int count);
            this.TrafficLightRedCount += count;
            input.TryGetValue(TrafficLights.Yellow, out count);
            this.TrafficLightYellowCount += count;
            input.TryGetValue(TrafficLights.Green, out count);
            this.TrafficLightGreenCount += count;
        }

        public double TrafficLightRed
        {
            get
            {
                if (this.TrafficLightTotal <= 0)
                {
                    return 0;
                }
                // The fraction of all recorded lights, for example red 2, yellow 1 and green 1
                // give 2 / 4 = 0.5 for red. The three fractions sum to 1 once any count exists.
                return (double)this.TrafficLightRedCount / this.TrafficLightTotal;
            }
        }
        public double TrafficLightYellow
        {
            get
            {
                if (this.TrafficLightTotal <= 0)
                {
                    return 0;
                }
                return (double)this.TrafficLightYellowCount / this.TrafficLightTotal;
            }
        }
        public double TrafficLightGreen
        {
            get
            {
                if (this.TrafficLightTotal <= 0)
                {
                    return 0;
                }
                return (double)this.TrafficLightGreenCount / this.TrafficLightTotal;
            }
        }
    };
}
