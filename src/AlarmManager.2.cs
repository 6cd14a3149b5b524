using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DashboardAlarms
{
    /// Keeps one
    /// <see cref="AlarmDefinition"/> for each watched row in the stats window.
    ///
    /// Every <see cref="SampleSeconds"/> seconds it takes one reading of every
    /// watched row, works out what metric was asked for, appends it to that
    /// alarm's rolling history, and moves the alarm between
    /// <see cref="AlarmState.Normal"/>,
    /// <see cref="AlarmState.Pending"/> (condition true but not held for long
    /// enough yet), <see cref="AlarmState.Alarming"/>,
    /// and
    /// <see cref="AlarmState.Snoozed"/>.
    ///
    /// The plan behind each alarm is resolved again on every tick through
    /// <see cref="ResolvePlan"/>, and an alarm whose row can no longer be
    /// found is dropped from the list rather than guessed at.
    ///
    /// Alarms can also be saved and loaded through <see cref="Export"/> and
    /// <see cref="Import"/>, with a version so the format can change later.
    public static class AlarmManager
    {
        public static readonly List<AlarmDefinition> Alarms = new List<AlarmDefinition>();

        /// How often every alarm's reading is taken, in game seconds.
        /// 60 ticks to a game second.
        public const int TicksPerSecond = 60;
        /// <summary>
        /// Converted to ticks with truncation. The default 2 s gives 120 ticks between samples.
        /// Anything under 1/60 s gives 0, which samples on every tick.
        /// </summary>
        public static float SampleSeconds = 2f;

        /// How often the recounted stock and max-production figures are
        /// asked for, in game seconds.
        public static float StockRefreshSeconds = 30f;

        /// <summary>
        /// -1 means never, so the next Tick samples, or asks for a recount, straight away whatever
        /// the interval.
        /// </summary>
        static long lastSampleTick = -1;
        static long lastStockRequestTick = -1;

        /// How loud an alarm plays, 0-1. Multiplied against the volume of each
        /// sound, so a sound can still be quieter than this but not louder.
        public static float AlarmVolume = 0.5f;

        // ------------------------------------------------------------------
        //  List management
        // ------------------------------------------------------------------

        public static int RaisedCount
        {
            // Counts Alarming only. Snoozed alarms are left out here but counted by ShownCount.
            get
            {
                int n = 0;
                foreach (var a in Alarms) if (a.IsRaised) n++;
                return n;
            }
        }

        /// <summary>
        /// Returns the first alarm with this plan id, so a second alarm on the same row cannot be
        /// reached through it.
        /// </summary>
        public static AlarmDefinition Find(int statPlanId)
        {
            foreach (var a in Alarms)
                if (a.statPlanId == statPlanId) return a;
            return null;
        }

        /// A default alarm for a watched row: a stock alarm for a storage row,
        /// a production alarm for a production row.
        public static AlarmDefinition CreateFor(StatPlan plan)
        {
            var a = new AlarmDefinition
            {
                statPlanId = plan.id,
                planType = (int)plan.type,
                itemId = StatReader.ItemId(plan),
                astroFilter = StatReader.AstroFilter(plan),
                metric = StatReader.SupportsStock(plan) ? AlarmMetric.Stock : AlarmMetric.Production,
            };
            // There is no check for an existing alarm on the same plan, so calling this twice adds
            // two.
            Alarms.Add(a);
            return a;
        }

        public static void Remove(AlarmDefinition a)
        {
            Alarms.Remove(a);
        }

        public static void Clear()
        {
            // The timers and recount flags are reset too. The first Tick afterwards samples and
            // asks for a recount at once instead of waiting out an interval left from before.
            Alarms.Clear();
            lastSampleTick = -1;
            lastStockRequestTick = -1;
            stockRequested = false;
            stockFresh = false;
            if (hookedCalculator != null)
                hookedCalculator.onEndCalculate -= OnCalculatorFinished;
            hookedCalculator = null;
        }

        /// Works out which plan an alarm should be reading. Returns null when
        /// that is not possible any more.
        ///
        /// The id and type are checked against the plan that is actually
        /// sitting at that index, so a stale <c>id</c> cannot point at
        /// somebody else's row. The item and astro filter are refreshed from
        /// the row.
        public static StatPlan ResolvePlan(GameData data, AlarmDefinition a)
        {
            StatPlanPool pool = data?.statistics?.charts?.statPlans;
            if (pool == null) return null;
            // Checked before the pool is indexed. Ids of 0 or less never resolve, and neither do
            // ids at or past cursor.
            if (a.statPlanId <= 0 || a.statPlanId >= pool.cursor) return null;

            StatPlan p = pool[a.statPlanId];
            if (p == null || p.id != a.statPlanId || (int)p.type != a.planType)
                return null;

            // This happens on every call, including those from RequestStockRefreshIfDue. The alarm
            // follows the row's current item and filter, and Describe and Export see them.
            a.itemId = StatReader.ItemId(p);
            a.astroFilter = StatReader.AstroFilter(p);
            return p;
        }

        // ------------------------------------------------------------------
        //  Sampling
        // ------------------------------------------------------------------

        public static void Tick()
        {
            GameData data = GameMain.data;
            // While paused nothing is sampled and no recount is asked for. The rolling history
            // simply has no entries for that time.
            if (data == null || GameMain.isPaused || !GameMain.isRunning)
                return;
            // With no alarms the calculator is not hooked and no recounts are asked for.
            if (Alarms.Count == 0)
                return;

            // Statistics not set up yet: skip this tick rather than sample
            // half-built state.
            if (data.statistics?.charts?.statPlans == null ||
                data.statistics.production?.extraInfoCalculator == null)
                return;

            long now = GameMain.gameTick;

            // The hook is kept against the calculator object rather than a
            // flag, so a rebuilt calculator gets hooked again.
            HookCalculator(data);

            // Runs before the sampling interval check, so recount requests keep their own schedule
            // whatever SampleSeconds is.
            RequestStockRefreshIfDue(data, now);

            // The last clause lets a tick counter that went backwards sample at once and restart
            // the timing. With 120-tick sampling and a last sample at 1000, tick 1100 returns and
            // tick 1120 samples.
            if (lastSampleTick >= 0 &&
                now - lastSampleTick < (long)(SampleSeconds * TicksPerSecond) &&
                now >= lastSampleTick)
                return;
            lastSampleTick = now;

            // Taken once per batch and cleared when a batch uses it.
            bool stockBatchFresh = stockFresh;
            // Cleared before the loop, so every alarm in this batch sees the same flag. Stock
            // alarms get NaN on the batches between recounts and only take a new value once per
            // finished recount.
            stockFresh = false;

            // Walked backwards so that RemoveAt(i) cannot shift an entry that has not been visited
            // yet.
            for (int i = Alarms.Count - 1; i >= 0; i--)
            {
                AlarmDefinition a = Alarms[i];

                StatPlan p = ResolvePlan(data, a);
                if (p == null)
                {
                    // The row is gone. Dropping the entry here, rather than
                    // sampling whatever the slot now holds, stops an alarm
                    // silently switching to a different resource.
                    Alarms.RemoveAt(i);
                    continue;
                }

                // NaN stands for no reading this batch. Evaluate then keeps the previous value and
                // still runs the hold and snooze timers.
                double sample = double.NaN;

                if (a.metric == AlarmMetric.Stock)
                {
                    // A Stock alarm on a row that is not a storage plan never gets a reading.
                    if (stockBatchFresh && p is AstroStorageStatPlan st &&
                        StatReader.TryReadStock(st, out double v))
                        sample = v;
                }
                else if (p is AstroItemProductionStatPlan prod)
                {
                    // The maximum only changes on recount batches. In between, UsePercent is
                    // worked out against the last known maximum, and MaxProduction repeats it into
                    // the history every sample.
                    if (stockBatchFresh && Metrics.NeedsMax(a.metric))
                    {
                        a.lastMax = StatReader.ReadMaxProduction(prod);
                        a.hasMax = true;
                    }
                    // If the rates cannot be read, the sample stays NaN.
                    if (StatReader.TryReadRates(data, prod, out double pr, out double cs))
                        sample = ComputeSample(a.metric, pr, cs, a.hasMax ? a.lastMax : double.NaN);
                }

                // Nothing goes into the history here, so a re-enabled alarm's baseline has a gap
                // for the disabled time. Any snooze or pending hold is dropped.
                if (!a.enabled || a.isDraft)
                {
                    // Still shown in the list, but never raised and never
                    // sounding.
                    if (!double.IsNaN(sample))
                    {
                        a.lastValue = sample;
                        a.hasValue = true;
                    }
                    a.state = AlarmState.Normal;
                    a.conditionSinceTick = -1;
                    continue;
                }

                Evaluate(a, now, sample);
            }
        }

        // ------------------------------------------------------------------
        //  A single alarm's reading
        // ------------------------------------------------------------------

        /// The value compared against the alarm's threshold for each metric.
        ///
        /// <c>UsePercent</c> is consumption as a percentage of the highest
        /// production rate. It is NaN rather than 0 when that maximum is
        /// unknown or zero, so it cannot raise an alarm on its own.
        internal static double ComputeSample(AlarmMetric metric, double production, double consumption, double max)
        {
            switch (metric)
            {
                case AlarmMetric.Production:    return production;
                case AlarmMetric.Consumption:   return consumption;
                case AlarmMetric.Net:           return production - consumption;
                case AlarmMetric.MaxProduction: return max;
                // For example, consumption 90 with a maximum of 120 gives 75.
                case AlarmMetric.UsePercent:
                    return (double.IsNaN(max) || max <= 0)
                        ? double.NaN
                        : consumption / max * 100.0;
                default:                        return double.NaN;
            }
        }

        /// Takes a new sample into an alarm and moves it between states.
        internal static void Evaluate(AlarmDefinition a, long now, double sample)
        {
            // A NaN sample leaves lastValue, lastAverage and the history unchanged, and the rest
            // of this method judges the previous value.
            if (!double.IsNaN(sample))
            {
                // averageMinutes is floored at half a minute. 10 minutes gives 10 * 60 * 60 =
                // 36000 ticks, and the floor gives 1800.
                long windowTicks = (long)(Math.Max(0.5f, a.averageMinutes) * TicksPerSecond * 60);

                // Read BEFORE this sample is averaged in. A drop can only be
                // noticed against the level that came before it.
                a.lastAverage = a.history.Mean;

                // A baseline covering less than half the window is not used.
                if (!(a.history.Count > 0 &&
                      a.history.Span(now) >= windowTicks / 2))
                    a.lastAverage = double.NaN;

                a.lastValue = sample;
                a.hasValue = true;

                // A sample that meets the drop condition is kept out of the
                // average, so a sustained drop does not drag the baseline down
                // and stop looking like a drop.
                bool skipAverage = a.trigger == AlarmTrigger.DropPercent &&
                                   ConditionMet(a);
                if (!skipAverage)
                    a.history.Add(now, sample, windowTicks);
            }

            // No reading has ever arrived, so there is nothing to judge.
            if (!a.hasValue)
                return;

            bool condition = ConditionMet(a);
            // 30 s gives 1800 ticks. A negative hold counts as 0 and raises on the first sample
            // that meets the condition.
            long holdTicks = (long)(Math.Max(0f, a.holdSeconds) * TicksPerSecond);

            // Either the value came back (clear everything) or the snooze ran
            // out while the condition still holds (alarm again without waiting
            // for holdSeconds a second time).
            if (a.state == AlarmState.Snoozed)
            {
                if (!condition)
                {
                    a.state = AlarmState.Normal;
                    a.conditionSinceTick = -1;
                    return;
                }
                if (now >= a.snoozeUntilTick)
                {
                    a.state = AlarmState.Alarming;
                    a.lastSoundTick = -1;    // sound again straight away
                    // Back-dated by one hold period so the condition counts as already held. The
                    // state is already Alarming, so the switch below leaves it there and only the
                    // sound logic runs.
                    a.conditionSinceTick = now - holdTicks;
                    Plugin.Log?.LogInfo(
                        $"Snooze ended, still alarming: {Describe(a)} (value {Format(a.lastValue)})");
                }
                else
                {
                    return;   // stay snoozed, nothing happens this sample
                }
            }

            if (!condition)
            {
                a.state = AlarmState.Normal;
                a.conditionSinceTick = -1;
                return;
            }

            // Also restarts the hold when the stored tick lies in the future.
            if (a.conditionSinceTick < 0 || a.conditionSinceTick > now)
                a.conditionSinceTick = now;

            // Only Normal and Pending move here. Alarming stays until the condition clears, and
            // Snoozed cannot reach this point.
            switch (a.state)
            {
                case AlarmState.Normal:
                case AlarmState.Pending:
                    // For example, a condition first met at tick 1000 with a hold of 1800 raises
                    // on the first sample at or after tick 2800.
                    if (now - a.conditionSinceTick >= holdTicks)
                    {
                        a.state = AlarmState.Alarming;
                        a.lastSoundTick = -1;    // sound straight away
                        Plugin.Log?.LogInfo(
                            $"Alarm raised: {Describe(a)} (value {Format(a.lastValue)})");
                    }
                    else
                    {
                        a.state = AlarmState.Pending;
                    }
                    break;
            }

            if (a.state == AlarmState.Alarming && a.playSound)
            {
                // repeatSoundSeconds == 0 means "once only".
                long repeatTicks = (long)(a.repeatSoundSeconds * TicksPerSecond);
                // Repeats are only checked when a sample is taken, so the gap is rounded up to the
                // next sample. A value under 1/60 s truncates to 0 and a negative one fails
                // repeatTicks > 0; both play once only. A lastSoundTick in the future plays at
                // once.
                bool due = a.lastSoundTick < 0 ||
                           (repeatTicks > 0 && now - a.lastSoundTick >= repeatTicks) ||
                           a.lastSoundTick > now;
                if (due)
                {
                    PlaySounds(a.sounds);
                    a.lastSoundTick = now;
                }
            }
        }

        /// True when the alarm's value is on the wrong side of its condition.
        /// A NaN value is never out of range, so losing a reading cannot raise
        /// an alarm on its own.
        public static bool ConditionMet(AlarmDefinition a)
        {
            double v = a.lastValue;
            if (double.IsNaN(v))
                return false;

            switch (a.trigger)
            {
                case AlarmTrigger.Below:
                    // Strict, so a value equal to the threshold does not raise.
                    return v < a.threshold;

                case AlarmTrigger.Above:
                    return v > a.threshold;

                case AlarmTrigger.DropPercent:
                    // No reference point yet means there is nothing to drop
                    // from.
                    if (double.IsNaN(a.lastAverage) || a.lastAverage <= 0)
                        return false;
                    // For example, an average of 100 with dropPercent 20 raises below 80, and
                    // exactly 80 does not. A baseline of 0 or less, which Net can have, never
                    // raises.
                    return v < a.lastAverage * (1.0 - a.dropPercent / 100.0);

                default:
                    return false;
            }
        }

        // ------------------------------------------------------------------
        //  Snooze / acknowledge
        // ------------------------------------------------------------------

        /// Hushes an alarm for a while. Returns to <see cref="AlarmState.Normal"/>
        /// early if the value comes back on its own; otherwise it raises again
        /// once the snooze runs out and the condition still holds.
        public static void Snooze(AlarmDefinition a, float minutes)
        {
            Snooze(a, minutes, GameMain.gameTick);
        }

        internal static void Snooze(AlarmDefinition a, float minutes, long now)
        {
            // Only an alarming or already snoozed alarm can be snoozed.
            if (a.state != AlarmState.Alarming && a.state != AlarmState.Snoozed)
                return;

            a.state = AlarmState.Snoozed;
            // Counted from now, not from the previous end, so snoozing again restarts the period.
            // Floored at 0.1 minute, which is 360 ticks; 10 minutes is 36000.
            a.snoozeUntilTick = now +
                               (long)(Math.Max(0.1f, minutes) * TicksPerSecond * 60);
        }

        public static void Unsnooze(AlarmDefinition a)
        {
            Unsnooze(a, GameMain.gameTick);
        }

        internal static void Unsnooze(AlarmDefinition a, long now)
        {
            if (a.state == AlarmState.Snoozed)
            {
                a.snoozeUntilTick = now;  // next Tick() re-evaluates normally
            }
        }

        /// Seconds left on a snooze, for showing in the list. 0 if the alarm
        /// is not snoozed.
        public static float SnoozeSecondsLeft(AlarmDefinition a)
        {
            if (a.state != AlarmState.Snoozed)
                return 0f;
            // Clamped at 0 for the time between the snooze running out and the next sample moving
            // the alarm out of Snoozed.
            long left = Math.Max(0, a.snoozeUntilTick - GameMain.gameTick);
            return left / (float)TicksPerSecond;
        }

        // ------------------------------------------------------------------
        //  Window aggregates
        // ------------------------------------------------------------------

        public static int ShownCount
        {
            get
            {
                int n = 0;
                foreach (var a in Alarms)
                    if (a.IsShown)
                        n++;
                return n;
            }
        }

        /// Snoozes every raised alarm, each for its own snooze length.
        public static void SnoozeAllRaised()
        {
            // Already snoozed alarms are not IsRaised, so their snooze is not extended.
            foreach (var a in Alarms)
                if (a.IsRaised)
                    Snooze(a, a.snoozeMinutes);
        }

        // ------------------------------------------------------------------
        //  Audio
        // ------------------------------------------------------------------

        /// Plays a list of game sounds in order. A null or empty name plays
        /// the default sound. A name the game does not have is logged and
        /// skipped rather than replaced.
        public static void PlaySounds(List<string> names, bool diagnose = false)
        {
            // A null list is ignored, but null entries inside the list play the default sound.
            if (names == null)
                return;

            if (diagnose)
                Plugin.Log?.LogInfo(
                    $"Sound test: {names.Count} sound(s) [{string.Join(", ", names.ToArray())}]; " +
                    $"alarm volume {AlarmVolume:0.##}, play with sound off {Plugin.PlayWithSoundOff}, " +
                    $"game master {VFAudio.audioVolume:0.##}, game effects {VFAudio.soundVolume:0.##}, " +
                    $"final x{GameVolumeFactor(Plugin.PlayWithSoundOff):0.##}; " +
                    $"listener volume {AudioListener.volume:0.##}, background mute {VFAudio.backgroundMute}, " +
                    $"focused {Application.isFocused}");

            // PlayOneShot starts each clip without stopping earlier ones, and the whole list is
            // started in this one call, so the sounds overlap.
            foreach (var name in names)
                PlaySound(name, diagnose);
        }

        /// Plays one of the game's own sounds through the alarm source.
        public static void PlaySound(string name, bool diagnose = false)
        {
            PlaySound(name, AlarmVolume, Plugin.PlayWithSoundOff, diagnose);
        }

        /// <param name="alarmVolume">0-1, from the alarm volume slider.</param>
        /// <param name="playWithSoundOff">The mod's option. When false the
        /// game's two sound sliders still apply, so a muted game stays muted.</param>
        public static void PlaySound(string name, float alarmVolume,
                                     bool playWithSoundOff, bool diagnose = false)
        {
            if (string.IsNullOrEmpty(name))
                name = Sounds.Default;

            try
            {
                AudioProto proto = LDB.audios[name];
                if (proto == null)
                {
                    Plugin.Log?.LogWarning($"Sound '{name}' is not one of the game's sounds");
                    return;
                }

                // Preload() loads the clip when it is not loaded yet.
                if (proto.audioClip == null)
                    proto.Preload();

                AudioClip clip = proto.audioClip;
                if (clip == null)
                {
                    Plugin.Log?.LogWarning($"Sound '{name}': the game has no clip for it");
                    return;
                }

                AudioSource src = EnsureSource();

                // For example, alarm 0.5, game master 0.8 and effects 0.5 with a sound volume of 1
                // give 0.5 * 0.4 * 1 = 0.2. A sound volume of 0 or less counts as 1.
                float volume = Mathf.Clamp01(alarmVolume) *
                               GameVolumeFactor(playWithSoundOff) *
                               (proto.Volume > 0f ? proto.Volume : 1f);

                src.PlayOneShot(clip, volume);

                if (diagnose)
                    Plugin.Log?.LogInfo(
                        $"Sound '{name}': clip {clip.name} ({clip.length:0.##}s), volume {volume:0.###}, " +
                        $"playing {src.isPlaying}");
            }
            catch (Exception e)
            {
                // Any failure is logged here, so a sound problem cannot break out of Evaluate and
                // stop the rest of the batch.
                Plugin.Log?.LogWarning(
                    $"Could not play sound '{name}': {e.GetType().Name}: {e.Message}");
            }
        }

        /// The game's two volume sliders as a single gain, or 1 when the mod
        /// has been told not to apply them.
        internal static float GameVolumeFactor(bool playWithSoundOff)
        {
            if (playWithSoundOff)
                return 1f;
            return Mathf.Clamp01(VFAudio.audioVolume) * Mathf.Clamp01(VFAudio.soundVolume);
        }

        static AudioSource alarmSource;

        static AudioSource EnsureSource()
        {
            // Unity's null check is also true for a destroyed object, so a destroyed source is
            // built again.
            if (alarmSource != null)
                return alarmSource;

            var go = new GameObject("DashboardAlarms.Audio");
            // Kept across scene loads so later alarms reuse the same source.
            UnityEngine.Object.DontDestroyOnLoad(go);

            alarmSource = go.AddComponent<AudioSource>();
            alarmSource.playOnAwake = false;
            alarmSource.spatialBlend = 0f;            // 2D, no distance fall-off
            alarmSource.bypassEffects = true;
            alarmSource.bypassListenerEffects = true;
            alarmSource.bypassReverbZones = true;
            alarmSource.priority = 0;                  // highest
            return alarmSource;
        }

        // ------------------------------------------------------------------
        //  Recounting
        // ------------------------------------------------------------------

        /// Asks the game to recount the rows whose alarms read stock or
        /// max-production figures, at most once per refresh interval. Only
        /// the rows such an alarm needs are asked for, and only while one
        /// exists; the result is picked up by a later tick.
        static void RequestStockRefreshIfDue(GameData data, long now)
        {
            // Floored at 5 s. The default 30 s is 1800 ticks, and the floor is 300.
            long refreshTicks = (long)(Math.Max(5f, StockRefreshSeconds) * TicksPerSecond);
            // As with sampling, -1 or a tick counter that went backwards asks for a recount at
            // once.
            if (lastStockRequestTick >= 0 && now - lastStockRequestTick < refreshTicks
                && now >= lastStockRequestTick)
            {
                if (!stockRequested || now - lastStockRequestTick <= refreshTicks * 4)
                    return;
            }

            bool needed = false;
            foreach (var a in Alarms)
            {
                // Only enabled alarms cause a recount. Drafts are not excluded, so an enabled
                // draft still gets stock and maximum readings.
                if (!a.enabled || !Metrics.NeedsRecount(a.metric))
                    continue;
                // Only looks the plan up. An alarm whose row is gone is removed by Tick, not here.
                StatPlan p = ResolvePlan(data, a);
                // Rows with no item chosen are not asked for.
                if (p is AstroStorageStatPlan st && st.itemId > 0)
                {
                    st.CalculateExtraInfo();
                    needed = true;
                }
                else if (p is AstroItemProductionStatPlan prod && prod.itemId > 0)
                {
                    // MaxProduction and UsePercent read the figure a recount
                    // produces, so those rows are requested too.
                    prod.CalculateExtraInfo();
                    needed = true;
                }
            }

            // When nothing was asked for, the request tick is left as it is, so the next tick
            // checks again instead of waiting a full interval.
            if (needed)
            {
                stockRequested = true;
                lastStockRequestTick = now;
            }
        }

        /// Makes the next tick ask for a recount instead of waiting for the
        /// refresh interval.
        public static void RequestRecountSoon()
        {
            // Only moves the timer. An alarm that needs a recount must still exist for one to be
            // asked for.
            lastStockRequestTick = -1;
        }

        /// True when at least one recounted reading arrived since the last
        /// batch was sampled.
        static bool stockFresh;
        static bool stockRequested;
        static ProductionExtraInfoCalculator hookedCalculator;

        static void HookCalculator(GameData data)
        {
            ProductionExtraInfoCalculator calc = data.statistics?.production?.extraInfoCalculator;
            if (calc == null || ReferenceEquals(calc, hookedCalculator))
                return;

            // Combined rather than assigned, so the game's own handlers still run.
            calc.onEndCalculate += OnCalculatorFinished;
            hookedCalculator = calc;
        }

        static void OnCalculatorFinished(double _)
        {
            // Any finished calculation after a request counts. stockRequested is cleared either
            // way, so only the first finish after a request marks the batch fresh.
            if (stockRequested)
                stockFresh = true;
            stockRequested = false;
        }

        // ------------------------------------------------------------------
        //  Text
        // ------------------------------------------------------------------

        /// A one-line description of an alarm: item, metric, area and
        /// condition.
        public static string Describe(AlarmDefinition a)
        {
            GameData data = GameMain.data;
            string item = StatReader.ItemName(a.itemId);
            // The area is left empty when there is no game data.
            string area = data != null ? StatReader.AreaName(data, a.astroFilter) : "";
            string metric = Metrics.Name(a.metric);
            string unit = Metrics.Unit(a.metric);
            string condition;
            // Any trigger other than Below and Above is described as a drop.
            if (a.trigger == AlarmTrigger.Below)
                condition = "< " + Format(a.threshold) + unit;
            else if (a.trigger == AlarmTrigger.Above)
                condition = "> " + Format(a.threshold) + unit;
            else
                condition = string.Format("{0:0.#}% below {1:0.#}-min average", a.dropPercent, a.averageMinutes);
            return item + " " + metric + " (" + area + ") " + condition;
        }

        public static string FormatValue(AlarmDefinition a, double v)
        {
            if (double.IsNaN(v))
                return "-";
            return Format(v) + Metrics.Unit(a.metric);
        }

        /// <summary>
        /// For example, 9999 gives 9999, 12345 gives 12.3k and 2500000 gives 2.5M. ToString uses
        /// the current culture's decimal separator.
        /// </summary>
        public static string Format(double v)
        {
            if (double.IsNaN(v))
                return "-";

            double abs = Math.Abs(v);
            if (abs >= 1e9)
                return (v / 1e9).ToString("0.##") + "G";
            if (abs >= 1e6)
                return (v / 1e6).ToString("0.##") + "M";
            if (abs >= 10000.0)
                return (v / 1000.0).ToString("0.#") + "k";
            return v.ToString("0.#");
        }

        // ------------------------------------------------------------------
        //  Save / load
        // ------------------------------------------------------------------

        /// Writes every alarm except drafts.
        public static void Export(BinaryWriter w)
        {
            // Layout is this header int, then the number of non-draft alarms, then each alarm,
            // which carries its own version.
            w.Write(1);

            int count = 0;
            foreach (var a in Alarms)
                if (!a.isDraft)
                    count++;
            // Must equal the number written below; both loops use the same draft filter.
            w.Write(count);

            foreach (var a in Alarms)
                if (!a.isDraft)
                    a.Write(w);
        }

        public static void Import(BinaryReader r)
        {
            // Replaces the list rather than adding to it, and restarts the timers.
            Clear();
            r.ReadInt32();    // version

            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                AlarmDefinition a = AlarmDefinition.Read(r);
                // Only settings are saved, so each alarm starts Normal with no value, snooze or
                // baseline.
                a.ResetRuntime();
                Alarms.Add(a);
            }

            Plugin.Log?.LogInfo($"Loaded {Alarms.Count} dashboard alarm(s)");
        }
    }
}
