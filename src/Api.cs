namespace DashboardAlarms
{
    /// <summary>What other add-ons and older saves hand over.</summary>
    public static class Api
    {
        /// <summary>
        /// The bytes an older save keeps after the alarms; null when there are none. Import sets
        /// it and a new game clears it.
        /// </summary>
        public static byte[] LegacyIlsData;
    }
}
