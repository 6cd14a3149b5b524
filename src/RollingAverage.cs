using System.Collections.Generic;

namespace DashboardAlarms
{
    /// <summary>
    /// A mean over the samples from the last windowTicks ticks. The sum is kept as samples come and
    /// go, so reading Mean never walks the queue.
    /// </summary>
    public class RollingAverage
    {
        readonly Queue<KeyValuePair<long, double>> samples =
            new Queue<KeyValuePair<long, double>>();
        double sum;

        public int Count
        {
            get { return samples.Count; }
        }

        public void Clear()
        {
            samples.Clear();
            sum = 0;
        }

        public void Add(long tick, double value, long windowTicks)
        {
            samples.Enqueue(new KeyValuePair<long, double>(tick, value));
            sum += value;

            // Only Add prunes. A sample exactly windowTicks old is kept: with a 36000-tick window,
            // adding at tick 40000 drops entries before tick 4000.
            while (samples.Count > 0 && samples.Peek().Key < tick - windowTicks)
            {
                sum -= samples.Dequeue().Value;
            }
        }

        /// How far back the oldest remaining sample is from nowTick, in ticks.
        /// Returns 0 when empty. Lets the caller tell whether the window holds
        /// enough history yet.
        public long Span(long nowTick)
        {
            // Measured from the oldest entry, which may be older than the window until the next
            // Add prunes it.
            return samples.Count == 0 ? 0 : nowTick - samples.Peek().Key;
        }

        public double Mean
        {
            // NaN when empty, so callers can tell no data from an average of 0.
            get { return samples.Count == 0 ? double.NaN : sum / samples.Count; }
        }
    }
}
