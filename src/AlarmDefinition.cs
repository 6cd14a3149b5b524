using System.Collections.Generic;
using System.IO;

namespace DashboardAlarms
{
    /// One alarm on one watched stats row: what it measures, when it raises,
    /// how it sounds, and its runtime state.
    public class AlarmDefinition
    {
        /// <summary>
        /// Written in front of each alarm. Read treats 2 or higher as a counted sound list and
        /// anything lower as one sound. A layout change needs a new number and a branch in Read.
        /// </summary>
        public const int SaveVersion = 2;

        // ------------------------------------------------------------------
        //  Which row
        // ------------------------------------------------------------------

        public int statPlanId;
        /// <summary>
        /// The plan's type as an int. ResolvePlan drops the alarm if the row at statPlanId has
        /// another type.
        /// </summary>
        public int planType;
        /// <summary>
        /// Refreshed from the row by ResolvePlan.
        /// </summary>
        public int itemId;
        public int astroFilter;

        // ------------------------------------------------------------------
        //  Settings
        // ------------------------------------------------------------------

        public bool enabled = true;
        /// <summary>
        /// Both saved as ints; see AlarmMetric.
        /// </summary>
        public AlarmMetric metric;
        public AlarmTrigger trigger;
        /// <summary>
        /// Compared with the reading in the unit Metrics.Unit shows for the metric. Not used by
        /// DropPercent.
        /// </summary>
        public double threshold;

        /// How far below the rolling average a value must fall for a
        /// <see cref="AlarmTrigger.DropPercent"/> alarm.
        public double dropPercent = 20.0;
        /// <summary>
        /// Floored at 0.5 minutes when used.
        /// </summary>
        public float averageMinutes = 10f;
        /// <summary>
        /// A negative value counts as 0.
        /// </summary>
        public float holdSeconds = 30f;

        public bool playSound = true;
        public List<string> sounds = new List<string> { Sounds.Default };
        /// <summary>
        /// 0 plays once per raise.
        /// </summary>
        public float repeatSoundSeconds = 30f;
        /// <summary>
        /// Floored at 0.1 minutes when used.
        /// </summary>
        public float snoozeMinutes = 10f;

        /// Shown in the list but not saved and never raised.
        public bool isDraft;

        // ------------------------------------------------------------------
        //  Runtime state
        // ------------------------------------------------------------------

        public AlarmState state;
        /// <summary>
        /// -1 while the condition is not met.
        /// </summary>
        public long conditionSinceTick = -1;
        public long snoozeUntilTick;
        /// <summary>
        /// -1 makes the next alarming sample play at once.
        /// </summary>
        public long lastSoundTick = -1;

        public double lastValue = double.NaN;
        public bool hasValue;

        /// The rolling mean before the latest sample was added, or NaN while
        /// there is no usable baseline yet.
        public double lastAverage = double.NaN;

        /// <summary>
        /// Set only on recount batches and never saved.
        /// </summary>
        public double lastMax = double.NaN;
        public bool hasMax;

        /// <summary>
        /// Readonly, so it is cleared in place and never replaced.
        /// </summary>
        public readonly RollingAverage history = new RollingAverage();

        public bool IsRaised
        {
            get { return state == AlarmState.Alarming; }
        }

        public bool IsShown
        {
            get { return state == AlarmState.Alarming || state == AlarmState.Snoozed; }
        }

        // ------------------------------------------------------------------
        //  Save / load
        // ------------------------------------------------------------------

        public void Write(BinaryWriter w)
        {
            // Written first so Read can pick the layout before reading the rest.
            w.Write(SaveVersion);
            w.Write(statPlanId);
            w.Write(planType);
            w.Write(itemId);
            w.Write(astroFilter);
            w.Write(enabled);
            w.Write((int)metric);
            w.Write((int)trigger);
            w.Write(threshold);
            w.Write(dropPercent);
            w.Write(averageMinutes);
            w.Write(holdSeconds);
            w.Write(playSound);
            w.Write(sounds.Count);
            foreach (var s in sounds)
                w.Write(s ?? Sounds.Default);
            w.Write(repeatSoundSeconds);
            w.Write(snoozeMinutes);
        }

        public static AlarmDefinition Read(BinaryReader r)
        {
            // Fields must be read in exactly Write's order.
            int version = r.ReadInt32();
            var a = new AlarmDefinition
            {
                statPlanId = r.ReadInt32(),
                planType = r.ReadInt32(),
                itemId = r.ReadInt32(),
                astroFilter = r.ReadInt32(),
                enabled = r.ReadBoolean(),
                metric = (AlarmMetric)r.ReadInt32(),
                trigger = (AlarmTrigger)r.ReadInt32(),
                threshold = r.ReadDouble(),
                dropPercent = r.ReadDouble(),
                averageMinutes = r.ReadSingle(),
                holdSeconds = r.ReadSingle(),
                playSound = r.ReadBoolean(),
            };

            // Drops the default sound set by the field initialiser, so the saved list replaces it.
            // A saved count of 0 leaves no sounds, and the alarm plays nothing.
            a.sounds.Clear();
            if (version >= 2)
            {
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                    a.sounds.Add(r.ReadString());
            }
            else
            {
                // Version 1 stored a single sound.
                a.sounds.Add(r.ReadString());
            }

            a.repeatSoundSeconds = r.ReadSingle();
            a.snoozeMinutes = r.ReadSingle();
            return a;
        }

        // ------------------------------------------------------------------
        //  Reset
        // ------------------------------------------------------------------

        public void ResetRuntimeTimersOnly()
        {
            // Keeps the last value, baseline and history; only the state and its timers restart.
            state = AlarmState.Normal;
            conditionSinceTick = -1;
            snoozeUntilTick = 0;
            lastSoundTick = -1;
        }

        public void ResetRuntime()
        {
            state = AlarmState.Normal;
            conditionSinceTick = -1;
            snoozeUntilTick = 0;
            lastSoundTick = -1;
            lastValue = double.NaN;
            lastAverage = double.NaN;
            hasValue = false;
            history.Clear();
        }
    }
}
