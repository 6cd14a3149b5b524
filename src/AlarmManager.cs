/*
 * Keeps the list of alarms bound to production chart lines and runs them from a game-loop Tick.
 * Each Tick hooks the game's extra-info calculator and starts the stock and max counters when due,
 * stepping them across ticks. At most every SampleSeconds it then resolves each alarm's chart
 * plan, drops alarms whose plan is gone, reads a value and hands it to Evaluate. Evaluate keeps a
 * rolling average, applies the hold time, moves the alarm between Normal, Pending, Alarming and
 * Snoozed, and plays sounds through one shared AudioSource. Counter results are read only by the
 * first sample after a count finishes, and optional verify modes log our counts beside the game's
 * own once its calculator reports back. Alarms that are not drafts are saved and loaded in a
 * versioned binary format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DashboardAlarms
{
    /// <summary>
    /// Sits beside the game's statistics. Every SampleSeconds it takes a sample of each
    /// chart that has alarms, and checks the conditions.
    /// </summary>
    public static class AlarmManager
    {
        /// <summary>
        /// Shared by every method here; Tick walks it backwards and removes alarms whose chart line
        /// no longer resolves.
        /// </summary>
        public static readonly List<AlarmDefinition> Alarms = new List<AlarmDefinition>();

        /// <summary>
        /// All second and minute settings become game ticks through this factor, e.g. SampleSeconds
        /// 2 gives 120 ticks between samples.
        /// </summary>
        public const int TicksPerSecond = 60;
        public static float SampleSeconds = 2f;
        /// <summary>
        /// Period between starting new stock and max counts, floored at 5 seconds where it is used;
        /// 30 seconds is 1800 ticks.
        /// </summary>
        public static float StockRefreshSeconds = 30f;

        /// <summary>
        /// -1 means nothing has happened yet, so the next Tick acts at once; RequestRecountSoon and
        /// Clear put the timers back to -1 for that reason.
        /// </summary>
        private static long lastSampleTick = -1;
        private static long lastStockRequestTick = -1;
        private static long lastMaxTick = -1;
        /// <summary>
        /// Our max per alarm, held until OnCalculatorFinished can log it beside the game's figure.
        /// </summary>
        private static readonly Dictionary<AlarmDefinition, double> verifyMaxOurs = new Dictionary<AlarmDefinition, double>();
        private static long lastCountTick = -1;
        /// <summary>
        /// Item and factory lists rebuilt by the StartCount methods before each count;
        /// areaFactories is refilled by StatReader.CollectFactories for each alarm in turn.
        /// </summary>
        private static readonly List<int> scratchItems = new List<int>();
        private static readonly List<int> scratchFactories = new List<int>();
        private static readonly List<int> areaFactories = new List<int>();
        /// <summary>
        /// Set when this code asked the game to calculate extra info; OnCalculatorFinished uses it
        /// to decide on max verify logging and then clears it.
        /// </summary>
        private static bool stockRequested;
        private static bool stockFresh;
        private static readonly Dictionary<AlarmDefinition, double> verifyOurs = new Dictionary<AlarmDefinition, double>();
        /// <summary>
        /// Set on the tick a max count finishes and consumed by the next sample, so each finished
        /// count is read once.
        /// </summary>
        private static bool maxFresh;
        public static bool VerifyMax;
        /// <summary>
        /// Same as maxFresh, for the stock counter.
        /// </summary>
        private static bool counterFresh;
        public static bool VerifyStockCount;
        /// <summary>
        /// True while stock counts are waiting for the game's calculator to finish so they can be
        /// compared.
        /// </summary>
        private static bool verifyWaiting;
        /// <summary>
        /// The calculator that already has our callback, so it is added only once; a different
        /// calculator instance is hooked again, and Clear unhooks and forgets it.
        /// </summary>
        private static ProductionExtraInfoCalculator hookedCalculator;

        /// <summary>
        /// Counts only alarms in the Alarming state; snoozed ones are left out, unlike ShownCount.
        /// </summary>
        public static int RaisedCount
        {
            get
            {
                int n = 0;
                foreach (AlarmDefinition a in Alarms)
                {
                    if (a.IsRaised)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Linear search returning the first alarm on that chart line, or null when none watches
        /// it.
        /// </summary>
        public static AlarmDefinition Find(int statPlanId)
        {
            foreach (AlarmDefinition a in Alarms)
            {
                if (a.statPlanId == statPlanId)
                {
                    return a;
                }
            }
            return null;
        }

        /// <summary>
        /// Chart lines that support stock start on the Stock metric, all others on Production;
        /// trigger, threshold and timing come from the field defaults of AlarmDefinition.
        /// </summary>
        public static AlarmDefinition CreateFor(StatPlan plan)
        {
            AlarmDefinition a = new AlarmDefinition
            {
                statPlanId = plan.id,
                planType = (int)plan.type,
                itemId = StatReader.ItemId(plan),
                astroFilter = StatReader.AstroFilter(plan),
                metric = StatReader.SupportsStock(plan) ? AlarmMetric.Stock : AlarmMetric.Production,
            };
            Alarms.Add(a);
            return a;
        }

        public static void Remove(AlarmDefinition a)
        {
            Alarms.Remove(a);
        }

        /// <summary>
        /// Besides emptying the list, resets every timer, flag and counter so the next Tick starts
        /// fresh counts; Import calls it before loading.
        /// </summary>
        public static void Clear()
        {
            Alarms.Clear();
            lastSampleTick = -1;
            lastStockRequestTick = -1;
            stockRequested = false;
            stockFresh = false;
            counterFresh = false;
            lastCountTick = -1;
            StockCounter.Reset();
            MaxCounter.Reset();
            lastMaxTick = -1;
            maxFresh = false;
            verifyOurs.Clear();
            verifyMaxOurs.Clear();
            verifyWaiting = false;
            if (hookedCalculator != null)
            {
                hookedCalculator.onEndCalculate -= OnCalculatorFinished;
            }
            hookedCalculator = null;
        }

        /// <summary>Returns the live plan for an alarm, or null if it no longer exists.</summary>
        public static StatPlan ResolvePlan(GameData data, AlarmDefinition a)
        {
            // Any missing link in this chain gives null, which is treated as a plan that does not
            // exist.
            StatPlanPool pool = data?.statistics?.charts?.statPlans;
            // Id 0 and ids at or past the pool cursor lie outside the used part of the pool.
            if (pool == null || a.statPlanId <= 0 || a.statPlanId >= pool.cursor)
            {
                return null;
            }

            StatPlan plan = pool[a.statPlanId];
            // An entry with a different id or a different plan type counts as gone, so the alarm
            // is not attached to another chart line.
            if (plan == null || plan.id != a.statPlanId || (int)plan.type != a.planType)
            {
                return null;
            }

            // Refreshing the cached item and area on each resolve keeps Describe in step with the
            // chart.
            a.itemId = StatReader.ItemId(plan);
            a.astroFilter = StatReader.AstroFilter(plan);
            return plan;
        }

        /// <summary>Called by the game loop while the game runs. Throttled to SampleSeconds.</summary>
        public static void Tick()
        {
            GameData data = GameMain.data;
            if (data == null || GameMain.isPaused || !GameMain.isRunning || Alarms.Count == 0)
            {
                return;
            }

            // Sampling needs both the chart plans and the production extra-info calculator;
            // without either nothing is done this tick.
            if (data.statistics?.charts?.statPlans == null ||
                data.statistics.production?.extraInfoCalculator == null)
            {
                return;
            }

            long now = GameMain.gameTick;
            // Called every tick; it returns at once when this calculator is already hooked.
            HookCalculator(data);

            StartMaxCountIfDue(data, now);
            // Counters run in steps spread over ticks; a true result from Step is taken as a
            // finished count and marks its values fresh.
            if (MaxCounter.Step(data))
            {
                maxFresh = true;
            }

            StartStockCountIfDue(data, now);
            if (StockCounter.Step(data))
            {
                counterFresh = true;
                // The verify comparison runs straight after each finished stock count, while our
                // numbers are newest.
                if (VerifyStockCount)
                {
                    StartVerify(data);
                }
            }

            // Throttle: with SampleSeconds 2 (120 ticks) and the last sample at tick 1000, samples
            // are skipped until tick 1120; if the tick went backwards, e.g. after loading, it
            // samples at once.
            if (lastSampleTick >= 0 && now - lastSampleTick < (long)(SampleSeconds * TicksPerSecond) && now >= lastSampleTick)
            {
                return;
            }

            lastSampleTick = now;

            // The fresh flags are copied and cleared together so only this sample reads the new
            // counts; later samples see stale counts as not fresh.
            bool maxWasFresh = maxFresh;
            maxFresh = false;
            bool countWasFresh = counterFresh;
            counterFresh = false;

            // Walking backwards keeps RemoveAt from skipping the next alarm.
            for (int i = Alarms.Count - 1; i >= 0; i--)
            {
                AlarmDefinition a = Alarms[i];
                StatPlan plan = ResolvePlan(data, a);
                if (plan == null)
                {
                    Alarms.RemoveAt(i);
                    continue;
                }

                double sample = double.NaN;

                // Stock is only read on a sample right after a count; otherwise sample stays NaN
                // and Evaluate keeps judging the previous value.
                if (a.metric == AlarmMetric.Stock)
                {
                    if (countWasFresh && plan is AstroStorageStatPlan sp)
                    {
                        StatReader.CollectFactories(data, sp.astroFilter, areaFactories);
                        if (StockCounter.TryRead(sp.itemId, areaFactories, StatReader.ChartIncludesPlayer(data, sp.astroFilter), out double value))
                        {
                            sample = value;
                        }
                        else
                        {
                            // A failed read resets the timers, so the next Tick starts a new count
                            // as soon as the counter is free.
                            RequestRecountSoon();
                        }
                    }
                }
                else if (plan is AstroItemProductionStatPlan pp)
                {
                    // The max is updated only after a max count; lastMax carries over between
                    // counts and hasMax marks that one exists.
                    if (maxWasFresh && Metrics.NeedsMax(a.metric))
                    {
                        StatReader.CollectFactories(data, pp.astroFilter, areaFactories);
                        if (MaxCounter.TryRead(pp.itemId, areaFactories, out double max))
                        {
                            a.lastMax = max;
                            a.hasMax = true;
                            // In verify mode the game is asked for its own figure and
                            // stockRequested is set so OnCalculatorFinished logs both side by
                            // side.
                            if (VerifyMax)
                            {
                                verifyMaxOurs[a] = max;
                                pp.CalculateExtraInfo();
                                stockRequested = true;
                            }
                        }
                        else
                        {
                            RequestRecountSoon();
                        }
                    }

                    // Rates are read on every sample, independent of the counters.
                    if (StatReader.TryReadRates(data, pp, out double production, out double consumption))
                    {
                        // Without a max yet, NaN is passed, so MaxProduction and UsePercent give
                        // no value until the first max count.
                        sample = ComputeSample(a.metric, production, consumption, a.hasMax ? a.lastMax : double.NaN);
                    }
                }

                // Disabled or draft alarms still show their latest value but stay Normal, and
                // their hold timer is reset so enabling them restarts the hold.
                if (!a.enabled || a.isDraft)
                {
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

        /// <summary>
        /// Example: production 120, consumption 90, max 150 gives Net 30 and UsePercent 90 / 150 *
        /// 100 = 60; a max of 0 or NaN gives NaN for UsePercent.
        /// </summary>
        internal static double ComputeSample(AlarmMetric metric, double production, double consumption, double max)
        {
            switch (metric)
            {
                case AlarmMetric.Production:
                    return production;
                case AlarmMetric.Consumption:
                    return consumption;
                case AlarmMetric.Net:
                    return production - consumption;
                case AlarmMetric.MaxProduction:
                    return max;
                case AlarmMetric.UsePercent:
                    return !double.IsNaN(max) && max > 0 ? consumption / max * 100.0 : double.NaN;
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// One sample, one decision: updates the average, the hold time and the alarm state.
        /// </summary>
        internal static void Evaluate(AlarmDefinition a, long now, double sample)
        {
            if (!double.IsNaN(sample))
            {
                // averageMinutes is floored at 0.5; 10 minutes gives 10 * 60 * 60 = 36000 ticks.
                long windowTicks = (long)(Math.Max(0.5f, a.averageMinutes) * TicksPerSecond * 60f);
                // The average is taken before the new sample is added, and stays NaN until the
                // history spans half the window, e.g. 18000 ticks for 10 minutes, so a new alarm
                // cannot fire on a drop at once.
                a.lastAverage = a.history.Mean;
                if (!(a.history.Count > 0 && a.history.Span(now) >= windowTicks / 2))
                {
                    a.lastAverage = double.NaN;
                }
                a.lastValue = sample;
                a.hasValue = true;

                // The value a percentage is judged against is from before the drop, not including it.
                if (a.trigger != AlarmTrigger.DropPercent || !ConditionMet(a))
                {
                    // Samples that meet a drop condition are kept out of the history, so a lasting
                    // drop never lowers the average it is judged against and the alarm keeps
                    // holding.
                    a.history.Add(now, sample, windowTicks);
                }
            }

            // Until a first value arrives no decision is made; after that a NaN sample is still
            // judged on the last value.
            if (!a.hasValue)
            {
                return;
            }

            bool met = ConditionMet(a);
            // Negative hold times count as 0; 30 seconds is 1800 ticks.
            long holdTicks = (long)(Math.Max(0f, a.holdSeconds) * TicksPerSecond);

            // While snoozed: a cleared condition returns to Normal; a condition still met when
            // time is up raises again; otherwise nothing changes, sound included.
            if (a.state == AlarmState.Snoozed)
            {
                if (!met)
                {
                    a.state = AlarmState.Normal;
                    a.conditionSinceTick = -1;
                }
                else if (now >= a.snoozeUntilTick)
                {
                    a.state = AlarmState.Alarming;
                    // Clearing lastSoundTick makes the sound play on this very pass.
                    a.lastSoundTick = -1;
                    // Setting the start back by the hold time counts the condition as already
                    // held, so the state stays Alarming below.
                    a.conditionSinceTick = now - holdTicks;
                    Plugin.Log?.LogInfo("Snooze ended, still alarming: " + Describe(a) + " (value " + Format(a.lastValue) + ")");
                }
                else
                {
                    return;
                }
            }

            if (!met)
            {
                a.state = AlarmState.Normal;
                a.conditionSinceTick = -1;
                return;
            }

            // A start tick later than now means the tick went backwards, so the hold starts again
            // from now.
            if (a.conditionSinceTick < 0 || a.conditionSinceTick > now)
            {
                a.conditionSinceTick = now;
            }

            // Only Normal and Pending advance here; an alarm already Alarming stays so. With a
            // hold of 0 it raises on the first sample that meets the condition.
            switch (a.state)
            {
                case AlarmState.Normal:
                case AlarmState.Pending:
                    if (now - a.conditionSinceTick >= holdTicks)
                    {
                        a.state = AlarmState.Alarming;
                        a.lastSoundTick = -1;
                        Plugin.Log?.LogInfo("Alarm raised: " + Describe(a) + " (value " + Format(a.lastValue) + ")");
                    }
                    else
                    {
                        a.state = AlarmState.Pending;
                    }
                    break;
            }

            if (a.state == AlarmState.Alarming && a.playSound)
            {
                // First play happens when lastSoundTick is -1, repeats follow every repeatTicks, a
                // repeat of 0 plays once, and a last play in the future replays after the tick
                // went backwards. Repeats are only checked at sample times.
                long repeatTicks = (long)(a.repeatSoundSeconds * TicksPerSecond);
                if (a.lastSoundTick < 0 || (repeatTicks > 0 && now - a.lastSoundTick >= repeatTicks) || a.lastSoundTick > now)
                {
                    PlaySounds(a.sounds);
                    a.lastSoundTick = now;
                }
            }
        }

        /// <summary>True while the condition would be raising the alarm. Useful to see why a value is not "on yet".</summary>
        public static bool ConditionMet(AlarmDefinition a)
        {
            // Judges lastValue rather than the newest sample, so a stale stock value keeps the
            // condition in force between counts.
            double v = a.lastValue;
            if (double.IsNaN(v))
            {
                return false;
            }

            // Below and Above are strict comparisons. For DropPercent with average 100 and
            // dropPercent 20 it fires below 80; an average that is NaN, zero or negative never
            // fires.
            switch (a.trigger)
            {
                case AlarmTrigger.Below:
                    return v < a.threshold;
                case AlarmTrigger.Above:
                    return v > a.threshold;
                case AlarmTrigger.DropPercent:
                    double avg = a.lastAverage;
                    if (double.IsNaN(avg) || avg <= 0)
                    {
                        return false;
                    }
                    return v < avg * (1.0 - a.dropPercent / 100.0);
            }
            return false;
        }

        /// <summary>Stops sounding now and itself after some minutes; while snoozed the rule keeps watching, and if it is still bad when time is up it goes off again.</summary>
        public static void Snooze(AlarmDefinition a, float minutes)
        {
            Snooze(a, minutes, GameMain.gameTick);
        }
        internal static void Snooze(AlarmDefinition a, float minutes, long now)
        {
            // Only Alarming or Snoozed alarms can be snoozed; calling it on a snoozed alarm
            // restarts the time from now.
            if (a.state != AlarmState.Alarming && a.state != AlarmState.Snoozed)
            {
                return;
            }
            a.state = AlarmState.Snoozed;
            // Minutes are floored at 0.1, which is 360 ticks; 10 minutes is 36000 ticks.
            a.snoozeUntilTick = now + (long)(Math.Max(0.1f, minutes) * TicksPerSecond * 60f);
        }

        public static void Unsnooze(AlarmDefinition a)
        {
            Unsnooze(a, GameMain.gameTick);
        }
        /// <summary>
        /// Only moves the end to now; the next Evaluate then raises again or returns to Normal, so
        /// the state stays Snoozed until a sample.
        /// </summary>
        internal static void Unsnooze(AlarmDefinition a, long now)
        {
            if (a.state == AlarmState.Snoozed)
            {
                a.snoozeUntilTick = now;
            }
        }

        public static float SnoozeSecondsLeft(AlarmDefinition a)
        {
            if (a.state != AlarmState.Snoozed)
            {
                return 0f;
            }
            // Seconds left, never below 0 once the end tick has passed.
            return Math.Max(0, a.snoozeUntilTick - GameMain.gameTick) / (float)TicksPerSecond;
        }

        /// <summary>
        /// Counts alarms the player should see: those Alarming and those Snoozed.
        /// </summary>
        public static int ShownCount
        {
            get
            {
                int n = 0;
                foreach (AlarmDefinition a in Alarms)
                {
                    if (a.IsShown)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Each alarm uses its own snoozeMinutes; already snoozed alarms are not extended because
        /// only raised ones are taken.
        /// </summary>
        public static void SnoozeAllRaised()
        {
            foreach (AlarmDefinition a in Alarms)
            {
                if (a.IsRaised)
                {
                    Snooze(a, a.snoozeMinutes);
                }
            }
        }

        /// <summary>Volume of alarm sounds, 0 to 1, applied on top of the game's own volume settings.</summary>
        public static float AlarmVolume = 0.5f;

        /// <summary>Our own audio source for alarm sounds.</summary>
        private static AudioSource alarmSource;

        /// <summary>
        /// A null list plays nothing; each name is played as a one-shot on the same source, so
        /// several sounds overlap. Diagnose logs every volume factor first.
        /// </summary>
        public static void PlaySounds(List<string> names, bool diagnose = false)
        {
            if (names == null)
            {
                return;
            }
            if (diagnose)
            {
                Plugin.Log?.LogInfo(string.Format("Sound test: {0} sound(s) [{1}]; ", names.Count, string.Join(", ", names.ToArray())) +
                    string.Format("alarm volume {0:0.##}, play with sound off {1}, game master {2:0.##}, game effects {3:0.##}, final x{4:0.##}; ",
                        AlarmVolume, Plugin.PlayWithSoundOff, VFAudio.audioVolume, VFAudio.soundVolume, GameVolumeFactor(Plugin.PlayWithSoundOff)) +
                    string.Format("listener volume {0:0.##}, background mute {1}, focused {2}",
                        AudioListener.volume, VFAudio.backgroundMute, Application.isFocused));
            }
            foreach (string n in names)
            {
                PlaySound(n, diagnose);
            }
        }

        public static void PlaySound(string name, bool diagnose = false)
        {
            PlaySound(name, AlarmVolume, Plugin.PlayWithSoundOff, diagnose);
        }

        public static void PlaySound(string name, float alarmVolume, bool playWithSoundOff, bool diagnose = false)
        {
            if (string.IsNullOrEmpty(name))
            {
                // An empty name falls back to the default warning sound.
                name = Sounds.Default;
            }
            try
            {
                // Any exception from the lookup or playback is caught and logged, so a bad sound
                // name never stops Tick.
                AudioProto proto = LDB.audios[name];
                if (proto == null)
                {
                    Plugin.Log?.LogWarning("Sound '" + name + "' is not one of the game's sounds");
                    return;
                }
                // The clip may not be loaded yet, so it is preloaded once on demand.
                if (proto.audioClip == null)
                {
                    proto.Preload();
                }
                AudioClip clip = proto.audioClip;
                if (clip == null)
                {
                    Plugin.Log?.LogWarning("Sound '" + name + "': the game has no clip for it");
                    return;
                }
                AudioSource src = EnsureSource();
                // Example: alarm volume 0.5, game master 0.8 and effects 0.5 give 0.5 * 0.4 = 0.2
                // for a sound whose own volume is 1; a sound volume of 0 or below counts as 1.
                float effects = proto.Volume > 0f ? proto.Volume : 1f;
                float volume = Mathf.Clamp01(alarmVolume) * GameVolumeFactor(playWithSoundOff) * effects;
                src.PlayOneShot(clip, volume);
                if (diagnose)
                {
                    Plugin.Log?.LogInfo(string.Format("Sound '{0}': clip {1} ({2:0.##}s), volume {3:0.###}, playing {4}",
                        name, clip.name, clip.length, volume, src.isPlaying));
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Could not play sound '" + name + "': " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// With playWithSoundOff the game's master and effects volumes are ignored and the factor
        /// is 1; otherwise it is their product, each clamped to 0..1.
        /// </summary>
        internal static float GameVolumeFactor(bool playWithSoundOff)
        {
            return playWithSoundOff
                ? 1f
                : Mathf.Clamp01(VFAudio.audioVolume) * Mathf.Clamp01(VFAudio.soundVolume);
        }

        /// <summary>
        /// Created on first use and kept across scene loads; it plays in 2D, skips effects and
        /// reverb zones, and priority 0 is Unity's highest.
        /// </summary>
        private static AudioSource EnsureSource()
        {
            if (alarmSource != null)
            {
                return alarmSource;
            }
            GameObject go = new GameObject("DashboardAlarms.Audio");
            UnityEngine.Object.DontDestroyOnLoad(go);
            alarmSource = go.AddComponent<AudioSource>();
            alarmSource.playOnAwake = false;
            alarmSource.spatialBlend = 0f;
            alarmSource.bypassEffects = true;
            alarmSource.bypassListenerEffects = true;
            alarmSource.bypassReverbZones = true;
            alarmSource.priority = 0;
            return alarmSource;
        }

        private static void HookCalculator(GameData data)
        {
            ProductionExtraInfoCalculator c = data.statistics?.production?.extraInfoCalculator;
            if (c == null || c == hookedCalculator)
            {
                return;
            }
            // += appends our handler, so handlers already on the calculator still run.
            c.onEndCalculate += OnCalculatorFinished;
            hookedCalculator = c;
        }

        /// <summary>
        /// Records our count for each stock alarm and asks the game to calculate its own;
        /// verifyWaiting is set only when at least one count was recorded.
        /// </summary>
        private static void StartVerify(GameData data)
        {
            verifyOurs.Clear();
            foreach (AlarmDefinition a in Alarms)
            {
                if (a.metric != AlarmMetric.Stock)
                {
                    continue;
                }
                StatPlan plan = ResolvePlan(data, a);
                if (!(plan is AstroStorageStatPlan sp) || sp.itemId <= 0)
                {
                    continue;
                }
                StatReader.CollectFactories(data, sp.astroFilter, areaFactories);
                if (StockCounter.TryRead(sp.itemId, areaFactories, StatReader.ChartIncludesPlayer(data, sp.astroFilter), out double value))
                {
                    verifyOurs[a] = value;
                    sp.CalculateExtraInfo();
                }
            }
            verifyWaiting = verifyOurs.Count > 0;
        }

        /// <summary>
        /// Runs whenever the hooked calculator finishes, including calculations the game starts
        /// itself. Stock comparisons are logged once per verify, with a positive diff meaning our
        /// count was higher.
        /// </summary>
        private static void OnCalculatorFinished(double averageProduction)
        {
            if (verifyWaiting)
            {
                verifyWaiting = false;
                GameData data = GameMain.data;
                foreach (KeyValuePair<AlarmDefinition, double> kv in verifyOurs)
                {
                    if (data == null)
                    {
                        break;
                    }
                    if (!(ResolvePlan(data, kv.Key) is AstroStorageStatPlan sp))
                    {
                        continue;
                    }
                    if (StatReader.TryReadStock(sp, out double official))
                    {
                        Plugin.Log.LogInfo(string.Format(
                            "VerifyStockCount: {0} in {1}: ours {2:N0}, game {3:N0}, diff {4:+#,0;-#,0;0} (ours counted earlier; live stock moves in between)",
                            StatReader.ItemName(sp.itemId), StatReader.AreaName(data, sp.astroFilter), kv.Value, official, kv.Value - official));
                    }
                }
                verifyOurs.Clear();
            }
            // Max comparisons are logged only when this code asked for a calculation.
            if (stockRequested && verifyMaxOurs.Count > 0)
            {
                GameData data = GameMain.data;
                foreach (KeyValuePair<AlarmDefinition, double> kv in verifyMaxOurs)
                {
                    if (data == null)
                    {
                        break;
                    }
                    if (ResolvePlan(data, kv.Key) is AstroItemProductionStatPlan pp)
                    {
                        double official = StatReader.ReadMaxProduction(pp);
                        Plugin.Log.LogInfo(string.Format("VerifyMax: {0} in {1}: ours {2:N1}/min, game {3:N1}/min, diff {4:+0.0;-0.0;0}",
                            StatReader.ItemName(pp.itemId), StatReader.AreaName(data, pp.astroFilter), kv.Value, official, kv.Value - official));
                    }
                }
                verifyMaxOurs.Clear();
            }
            // stockRequested is cleared on every finish, whoever started the calculation.
            if (stockRequested)
            {
                stockFresh = true;
            }
            stockRequested = false;
        }

        /// <summary>Recount as soon as a counter is free. Used when a sample found no fresh number.</summary>
        public static void RequestRecountSoon()
        {
            // -1 makes each due check pass on the next Tick; a counter already running is not
            // restarted.
            lastStockRequestTick = -1;
            lastCountTick = -1;
            lastMaxTick = -1;
        }

        /// <summary>
        /// One count covers all stock alarms at once, with their items and area factories gathered
        /// into shared lists for StockCounter.Begin.
        /// </summary>
        private static void StartStockCountIfDue(GameData data, long now)
        {
            if (StockCounter.Running)
            {
                return;
            }
            long refreshTicks = (long)(Math.Max(5f, StockRefreshSeconds) * TicksPerSecond);
            // Same throttle as sampling: due after refreshTicks, or at once when the tick went
            // backwards.
            if (lastCountTick >= 0 && now - lastCountTick < refreshTicks && now >= lastCountTick)
            {
                return;
            }
            scratchItems.Clear();
            scratchFactories.Clear();
            foreach (AlarmDefinition a in Alarms)
            {
                if (a.metric != AlarmMetric.Stock)
                {
                    continue;
                }
                StatPlan plan = ResolvePlan(data, a);
                if (plan is AstroStorageStatPlan sp && sp.itemId > 0)
                {
                    scratchItems.Add(sp.itemId);
                    StatReader.CollectFactories(data, sp.astroFilter, areaFactories);
                    scratchFactories.AddRange(areaFactories);
                }
            }
            // The time is stored even when no item was found, so an empty list waits a full period
            // before looking again.
            lastCountTick = now;
            if (scratchItems.Count > 0)
            {
                StockCounter.Begin(scratchItems, scratchFactories);
            }
        }

        /// <summary>
        /// Same scheme as the stock count, for alarms whose metric needs a max.
        /// </summary>
        private static void StartMaxCountIfDue(GameData data, long now)
        {
            if (MaxCounter.Running)
            {
                return;
            }
            long refreshTicks = (long)(Math.Max(5f, StockRefreshSeconds) * TicksPerSecond);
            if (lastMaxTick >= 0 && now - lastMaxTick < refreshTicks && now >= lastMaxTick)
            {
                return;
            }
            scratchItems.Clear();
            scratchFactories.Clear();
            foreach (AlarmDefinition a in Alarms)
            {
                if (!Metrics.NeedsMax(a.metric))
                {
                    continue;
                }
                StatPlan plan = ResolvePlan(data, a);
                if (plan is AstroItemProductionStatPlan pp && pp.itemId > 0)
                {
                    scratchItems.Add(pp.itemId);
                    StatReader.CollectFactories(data, pp.astroFilter, areaFactories);
                    scratchFactories.AddRange(areaFactories);
                }
            }
            lastMaxTick = now;
            if (scratchItems.Count > 0)
            {
                MaxCounter.Begin(data, scratchItems, scratchFactories);
            }
        }

        private static void RequestStockRefreshIfDue(GameData data, long now)
        {
            long refreshTicks = (long)(Math.Max(5f, StockRefreshSeconds) * TicksPerSecond);
            if (lastStockRequestTick >= 0 && now - lastStockRequestTick < refreshTicks && now >= lastStockRequestTick)
            {
                // A request still unanswered after four periods is sent again.
                if (!stockRequested || now - lastStockRequestTick <= refreshTicks * 4)
                {
                    return;
                }
            }

            bool any = false;
            foreach (AlarmDefinition a in Alarms)
            {
                if (!a.enabled || !Metrics.NeedsMax(a.metric))
                {
                    continue;
                }
                StatPlan plan = ResolvePlan(data, a);
                if (plan is AstroStorageStatPlan sp && sp.itemId > 0)
                {
                    sp.CalculateExtraInfo();
                    any = true;
                }
                else if (plan is AstroItemProductionStatPlan pp && pp.itemId > 0)
                {
                    pp.CalculateExtraInfo();
                    any = true;
                }
            }
            if (any)
            {
                stockRequested = true;
                lastStockRequestTick = now;
            }
        }

        /// <summary>
        /// Builds text such as item name, metric, area in brackets and "&lt; 100/min"; with no game
        /// data the area is empty.
        /// </summary>
        public static string Describe(AlarmDefinition a)
        {
            GameData data = GameMain.data;
            string item = StatReader.ItemName(a.itemId);
            string scope = data != null ? StatReader.AreaName(data, a.astroFilter) : "";
            string what = Metrics.Name(a.metric);
            string unit = Metrics.Unit(a.metric);
            string when;
            switch (a.trigger)
            {
                case AlarmTrigger.Below:
                    when = "< " + Format(a.threshold) + unit;
                    break;
                case AlarmTrigger.Above:
                    when = "> " + Format(a.threshold) + unit;
                    break;
                case AlarmTrigger.DropPercent:
                default:
                    when = L.T($"{a.dropPercent:0.#}% below {a.averageMinutes:0.#}-min average", $"低于 {a.averageMinutes:0.#} 分钟平均值 {a.dropPercent:0.#}%");
                    break;
            }
            return item + " " + what + " (" + scope + ") " + when;
        }

        public static string FormatValue(AlarmDefinition a, double v) =>
            double.IsNaN(v) ? "-" : Format(v) + Metrics.Unit(a.metric);

        /// <summary>
        /// Shortens large values: 9999 stays "9999", 12345 becomes "12.3k", 2500000 becomes "2.5M";
        /// NaN shows as "-".
        /// </summary>
        public static string Format(double v)
        {
            if (double.IsNaN(v))
            {
                return "-";
            }
            double a = Math.Abs(v);
            if (a >= 1e9)
            {
                return (v / 1e9).ToString("0.##") + "G";
            }
            if (a >= 1e6)
            {
                return (v / 1e6).ToString("0.##") + "M";
            }
            if (a >= 1e4)
            {
                return (v / 1e3).ToString("0.#") + "k";
            }
            return v.ToString("0.#");
        }

        public static void Export(BinaryWriter w)
        {
            // Drafts are counted in a first pass so the written count matches the alarms written
            // after it.
            w.Write(1); // format version
            int saved = 0;
            foreach (AlarmDefinition a in Alarms)
            {
                if (!a.isDraft)
                {
                    saved++;
                }
            }
            w.Write(saved);
            foreach (AlarmDefinition a in Alarms)
            {
                if (!a.isDraft)
                {
                    a.Write(w);
                }
            }
        }

        public static void Import(BinaryReader r)
        {
            // Clear runs first so alarms from a previous game do not mix with the loaded ones, and
            // each alarm starts Normal with an empty history.
            Clear();
            int ver = r.ReadInt32();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                AlarmDefinition a = AlarmDefinition.Read(r);
                a.ResetRuntime();
                Alarms.Add(a);
            }
            // In format version 2 and later, data after the alarms is kept as legacy ILS data.
            Api.LegacyIlsData = null;
            // LegacyIlsData is nulled first, so a save with nothing after the alarms leaves no
            // bytes from an earlier load.
            if (ver >= 2 && r.BaseStream.Position < r.BaseStream.Length)
            {
                MemoryStream ms = new MemoryStream();
                r.BaseStream.CopyTo(ms);
                Api.LegacyIlsData = ms.ToArray();
            }
            Plugin.Log?.LogInfo("Loaded " + Alarms.Count + " dashboard alarm(s)");
        }
    }

    public static class Metrics
    {
        // Anything that reads an area's stock has to wait for the counter. Production rates do not.
        public static bool NeedsRecount(AlarmMetric m)
        {
            // True for Stock and for both max-based metrics.
            return m == AlarmMetric.Stock || NeedsMax(m);
        }

        // Use % and Max production are judged against a number computed per area, which takes a count of its own.
        public static bool NeedsMax(AlarmMetric m)
        {
            return m == AlarmMetric.MaxProduction || m == AlarmMetric.UsePercent;
        }

        /// <summary>
        /// Stock is a plain count with no unit, UsePercent is a percentage, and every other metric
        /// is a rate per minute in English or Chinese via L.T.
        /// </summary>
        public static string Unit(AlarmMetric m)
        {
            switch (m)
            {
                case AlarmMetric.UsePercent:
                    return "%";
                case AlarmMetric.Stock:
                    return "";
                default:
                    return L.T("/min", "/分钟");
            }
        }

        /// <summary>
        /// Unknown state values fall back to the enum name.
        /// </summary>
        public static string StateName(AlarmState s)
        {
            switch (s)
            {
                case AlarmState.Normal:
                    return L.T("Normal", "正常");
                case AlarmState.Pending:
                    return L.T("Pending", "等待中");
                case AlarmState.Alarming:
                    return L.T("Alarming", "报警中");
                case AlarmState.Snoozed:
                    return L.T("Snoozed", "已暂停");
            }
            return s.ToString();
        }

        public static string Name(AlarmMetric m)
        {
            switch (m)
            {
                case AlarmMetric.Production:
                    return L.T("production", "产量");
                case AlarmMetric.Consumption:
                    return L.T("consumption", "消耗");
                case AlarmMetric.Net:
                    return L.T("net", "净产量");
                case AlarmMetric.Stock:
                    return L.T("stock", "库存");
                case AlarmMetric.MaxProduction:
                    return L.T("max production", "最大产能");
                case AlarmMetric.UsePercent:
                    return L.T("use % of max production", "占最大产能 %");
            }
            return m.ToString();
        }
    }

    /// <summary>
    /// Holds the saved settings of one alarm together with its live state; only the fields written
    /// by Write survive a save.
    /// </summary>
    public class AlarmDefinition
    {
        // Which chart line this alarm is watching.
        public int statPlanId;
        public int planType;          // StatPlanType as int, matches the plan pool entry

        // Cached from the chart so an alarm can be described.
        public int itemId;
        public int astroFilter;

        public AlarmMetric metric = AlarmMetric.Production;
        public AlarmTrigger trigger = AlarmTrigger.Below;
        public double threshold = 0;

        public bool enabled = true;

        // Percentage-drop trigger: fire when the value falls below this % of its recent average.
        public double dropPercent = 20;
        // How far back the average looks, in minutes of game time.
        public float averageMinutes = 10;

        // How long the condition must hold before the alarm becomes active. 0 = immediately.
        public float holdSeconds = 30;

        // Sound played in-game while the alarm is active.
        public bool playSound = true;
        public List<string> sounds = new List<string> { Sounds.Default };
        // Repeat period in seconds: each sound repeated once this long since it began. 0 plays just once.
        public float repeatSoundSeconds = 30;

        // Minutes an alarm is snoozed for by default.
        public float snoozeMinutes = 10;

        // Live state, not saved.
        public AlarmState state = AlarmState.Normal;
        /// <summary>
        /// Game tick at which a snooze ends; compared against the tick in Evaluate.
        /// </summary>
        public long snoozeUntilTick;
        /// <summary>
        /// Tick at which the condition was first met in its current run, or -1 when it is not met.
        /// </summary>
        public long conditionSinceTick = -1;
        /// <summary>
        /// Tick of the last sound, or -1 so the next alarming pass plays at once.
        /// </summary>
        public long lastSoundTick = -1;
        public double lastValue = double.NaN;
        public double lastAverage = double.NaN;
        /// <summary>
        /// Last max read from a count; kept between counts and used only when hasMax is true.
        /// </summary>
        public double lastMax = double.NaN;
        public bool hasValue;
        public bool hasMax;
        /// <summary>
        /// Readonly, so it is only ever cleared in place, never replaced.
        /// </summary>
        public readonly RollingAverage history = new RollingAverage();

        // Built from a game chart but not yet saved. Never evaluated.
        public bool isDraft;

        public bool IsRaised => state == AlarmState.Alarming;

        public bool IsShown => state == AlarmState.Alarming || state == AlarmState.Snoozed;

        /// <summary>
        /// Per-alarm format: version 1 held a single sound name, version 2 a count followed by the
        /// names.
        /// </summary>
        public const int SaveVersion = 2;

        /// <summary>
        /// The field order must match Read exactly; null sound names are written as the default.
        /// </summary>
        public void Write(BinaryWriter w)
        {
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
            foreach (string s in sounds)
            {
                w.Write(s ?? Sounds.Default);
            }
            w.Write(repeatSoundSeconds);
            w.Write(snoozeMinutes);
        }

        public static AlarmDefinition Read(BinaryReader r)
        {
            int ver = r.ReadInt32();
            AlarmDefinition a = new AlarmDefinition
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
            // The field initialiser adds the default sound, so the list is emptied before the
            // saved names are read.
            a.sounds.Clear();
            if (ver >= 2)
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    a.sounds.Add(r.ReadString());
                }
            }
            else
            {
                a.sounds.Add(r.ReadString());
            }
            a.repeatSoundSeconds = r.ReadSingle();
            a.snoozeMinutes = r.ReadSingle();
            return a;
        }

        /// <summary>Resets state and timers only; the last value and the average history are kept.</summary>
        public void ResetRuntimeTimersOnly()
        {
            // Used where the value and average should survive, e.g. so the display keeps its last
            // number.
            state = AlarmState.Normal;
            conditionSinceTick = -1;
            snoozeUntilTick = 0;
            lastSoundTick = -1;
        }

        /// <summary>
        /// Clears the value and history too; lastMax and hasMax are not touched here.
        /// </summary>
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

    /// <summary>
    /// Mean of the samples in the last N game ticks. Plain maths, no game state involved.
    /// </summary>
    public class RollingAverage
    {
        /// <summary>
        /// Samples in the order added, with sum kept alongside so Mean never has to walk the queue.
        /// </summary>
        private readonly Queue<KeyValuePair<long, double>> samples = new Queue<KeyValuePair<long, double>>();
        private double sum;

        public int Count => samples.Count;

        public void Clear()
        {
            samples.Clear();
            sum = 0;
        }

        /// <summary>
        /// Drops samples older than tick minus windowTicks: with a 36000-tick window, adding at
        /// tick 50000 drops those before 14000. Ticks are expected to rise from call to call.
        /// </summary>
        public void Add(long tick, double value, long windowTicks)
        {
            samples.Enqueue(new KeyValuePair<long, double>(tick, value));
            sum += value;
            while (samples.Count > 0 && samples.Peek().Key < tick - windowTicks)
            {
                sum -= samples.Dequeue().Value;
            }
        }

        /// <summary>How much history the samples actually cover, in game ticks. A new alarm has less than the window they asked for.</summary>
        public long Span(long nowTick)
        {
            // Ticks from the oldest kept sample to now; 0 when empty.
            return samples.Count == 0 ? 0L : nowTick - samples.Peek().Key;
        }

        /// <summary>
        /// NaN when empty, so callers see no average rather than 0.
        /// </summary>
        public double Mean => samples.Count == 0 ? double.NaN : sum / samples.Count;
    }

    /// <summary>The game's own warning sounds, so an alarm does not need an extra mod.</summary>
    public static class Sounds
    {
        /// <summary>
        /// Used when a sound name is empty or null.
        /// </summary>
        public const string Default = "warning-popup-1";

        // The sounds offered: the game's sound name and an English label.
        public static readonly string[,] Options =
        {
            { Default, "Warning popup" },
            { "warning-popup-0", "Tutorial warning" },
            { "df-alarm", "Dark Fog alarm" },
            { "ui-error", "UI error" },
            { "research-complete", "Research complete" },
        };

        private static readonly string[] ZhLabels = { "警告弹窗", "教程警告", "黑雾警报", "界面错误", "研究完成" };

        /// <summary>
        /// Chinese label when the language is Chinese and one exists for that row, otherwise the
        /// English label.
        /// </summary>
        public static string Label(int i) => L.Zh && i < ZhLabels.Length ? ZhLabels[i] : Options[i, 1];
    }
}
