namespace DashboardAlarms
{
    /// What an alarm measures.
    public enum AlarmMetric
    {
        /// <summary>
        /// Production is 0, so it is the metric of a freshly constructed AlarmDefinition.
        /// </summary>
        Production,
        Consumption,
        Net,
        Stock,

        // Appended rather than slotted in, because the metric is saved as its
        // underlying integer - inserting above this would remap every stored
        // alarm to the wrong metric on the next load. Only storage rows have
        // a stock reading.

        /// The highest production rate recorded for this item.
        MaxProduction,

        /// Consumption as a percentage of the highest production rate.
        UsePercent,
    }

    public static class Metrics
    {
        /// Whether a metric reads figures that the game only fills in after a
        /// recount, which <c>AlarmManager.RequestStockRefreshIfDue</c> asks
        /// for on the alarm's behalf.
        public static bool NeedsRecount(AlarmMetric m)
        {
            // Stock, MaxProduction and UsePercent are the metrics RequestStockRefreshIfDue asks
            // recounts for.
            return m == AlarmMetric.Stock || NeedsMax(m);
        }

        /// Whether a metric reads the recounted max-production figure rather
        /// than the live rates.
        public static bool NeedsMax(AlarmMetric m)
        {
            // For these, Tick reads the maximum only on recount batches.
            return m == AlarmMetric.MaxProduction ||
                   m == AlarmMetric.UsePercent;
        }

        /// The unit shown after a reading.
        public static string Unit(AlarmMetric m)
        {
            // MaxProduction falls to the default and is shown per minute like the other rates.
            switch (m)
            {
                case AlarmMetric.UsePercent:
                    return "%";
                case AlarmMetric.Stock:
                    return "";
                default:
                    return "/min";
            }
        }

        public static string Name(AlarmMetric m)
        {
            switch (m)
            {
                case AlarmMetric.Production: return "production";
                case AlarmMetric.Consumption: return "consumption";
                case AlarmMetric.Net: return "net";
                case AlarmMetric.Stock: return "stock";
                case AlarmMetric.MaxProduction: return "max production";
                case AlarmMetric.UsePercent: return "use % of max production";
                // A value outside the enum, such as one read from a save, shows as its number.
                default: return m.ToString();
            }
        }
    }
}
