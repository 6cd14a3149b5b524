namespace DashboardAlarms
{
    /// The game sounds an alarm can play, by their <c>AudioProto</c> name.
    public static class Sounds
    {
        /// The sound used when none is chosen.
        public const string Default = "warning-popup-1";

        /// (<c>AudioProto.name</c>, English) pairs for the dropdown.
        public static readonly string[,] Options =
        {
            {"warning-popup-1", "Warning popup"},
            {"warning-popup-0", "Tutorial warning"},
            {"df-alarm", "Dark Fog alarm"},
            {"ui-error", "UI error"},
            {"research-complete", "Research complete"}
        };
    }
}
