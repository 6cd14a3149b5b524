/*
 * Declares the metric, trigger and state values that alarm rules are built from, each stored as a
 * fixed integer.
 */
namespace DashboardAlarms
{
    public enum AlarmMetric { Production = 0, Consumption = 1, Net = 2, Stock = 3, MaxProduction = 4, UsePercent = 5 }
    public enum AlarmTrigger { Below = 0, Above = 1, DropPercent = 2 }
    public enum AlarmState
    { Normal = 0, Pending = 1, Alarming = 2, Snoozed = 4 }
}
