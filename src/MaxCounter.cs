/*
 * Begin records the items and factory indices to count, latches multipliers from game progress,
 * and starts a pass. Step is then called repeatedly and resumes where it stopped, walking each
 * factory through six component stages by a 1-based cursor. Totals accumulate in a working map
 * keyed by factory index, each an array indexed by item slot. When the last factory finishes, the
 * map and the item-to-slot table are copied into the published fields. TryRead reads only that
 * published copy, so a pass in progress never shows partial totals.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DashboardAlarms
{
    // Counts the theoretical per-minute output of the watched items across a set of
    // factories: assemblers, matrix labs, miners, fractionators, generators with a
    // product and orbital collectors. The work is spread over frames within a time
    // budget, and the totals are published only when a pass is complete.
    internal static class MaxCounter
    {
        /// <summary>
        /// Matches the CountStage cases that count something; Step moves to the next factory when
        /// stage reaches it.
        /// </summary>
        private const int StageCount = 6;
        /// <summary>
        /// Components visited between clock reads inside a stage, so a Step can run past BudgetMs
        /// by the cost of up to this many components.
        /// </summary>
        private const int CheckEvery = 256;
        /// <summary>
        /// Exclusive bound on item ids: ids outside 1..11999 are dropped by Begin and ignored by
        /// Add, Watched and TryRead.
        /// </summary>
        private const int MaxItemId = 12000;

        // Time budget per Step, in milliseconds.
        public static double BudgetMs = 0.15;

        public static bool Running => running;

        // Bumps when a pass completes and its figures are published into
        // done/doneSlotOf. Readers can compare it between two reads.
        public static int Generation { get; private set; }

        /// <summary>
        /// Holds 0 for an unwatched item. Begin returns early while running, so slotOf stays fixed
        /// during a pass and matches the length of each acc array.
        /// </summary>
        private static readonly int[] slotOf = new int[MaxItemId];   // ItemId -> index+1 in `items`
        private static readonly List<int> items = new List<int>();
        private static readonly List<int> factories = new List<int>();
        private static bool running;
        /// <summary>
        /// Per factory index, one running total per watched item in slot order, created on the
        /// factory's first visit in a pass.
        /// </summary>
        private static readonly Dictionary<int, double[]> counting = new Dictionary<int, double[]>();
        /// <summary>
        /// Only ever replaced, never edited, so a reference taken earlier keeps one whole set of
        /// figures.
        /// </summary>
        private static Dictionary<int, double[]> done = new Dictionary<int, double[]>();
        /// <summary>
        /// The slot table matching done; reads use it instead of slotOf because the next Begin
        /// rewrites slotOf before its pass is published.
        /// </summary>
        private static int[] doneSlotOf = new int[MaxItemId];

        /// <summary>
        /// With stage and cursor, this marks where the next Step resumes.
        /// </summary>
        private static int fPos;
        private static int stage;    // Assemblers, Labs, Mining, Fractionator, Generators, Collector
        private static int cursor;   // component index within the current stage, 1-based
        /// <summary>
        /// Set at the start of each Step; 0.15 ms at a Stopwatch frequency of 10,000,000 Hz gives
        /// 1500 ticks.
        /// </summary>
        private static long budgetTicks;
        private static long startStamp;
        private static int sinceCheck;

        // The arithmetic's own inputs, latched when the pass begins.
        private static float incMul;
        private static float accMul;
        private static float stackOut;
        private static double miningScale;

        /// <summary>
        /// After this call TryRead returns false until a new pass completes; items and slotOf are
        /// left for the next Begin to clear.
        /// </summary>
        public static void Reset()
        {
            running = false; counting.Clear();
            done = new Dictionary<int, double[]>(); doneSlotOf = new int[MaxItemId]; Generation = 0;
        }

        // Start counting `wantFactories` (factory indices) for `wantItems`.
        // A no-op while a pass is underway.
        public static void Begin(GameData data, IEnumerable<int> wantItems, IEnumerable<int> wantFactories)
        {
            if (running) return;

            // Zeroes only the slots of the previous item list, not the whole array.
            for (int i = 0; i < items.Count; i++) slotOf[items[i]] = 0;
            items.Clear();
            foreach (var x in wantItems)
                if (x > 0 && x < MaxItemId && slotOf[x] == 0) { items.Add(x); slotOf[x] = items.Count; }

            factories.Clear();
            var seen = new HashSet<int>();
            foreach (var fi in wantFactories)
                if (fi >= 0 && seen.Add(fi)) factories.Add(fi);

            // With no valid item, no pass starts and Step keeps returning false.
            if (items.Count == 0) return;

            // Factors are latched once per pass, so every factory in a pass is counted with the
            // same multipliers.
            ComputeFactors(data);
            counting.Clear();
            // Pools are walked from index 1, and a component counts only when its id equals its
            // index.
            fPos = 0; stage = 0; cursor = 1;
            running = true;
        }

        private static void ComputeFactors(GameData data)
        {
            var history = data.history;
            // The highest Ability among the unlocked spray items sets the table index.
            var incItems = LDB.items.Select(2313)?.prefabDesc.incItemId;
            int sk = 0;
            if (incItems != null)
                for (int i = 0; i < incItems.Length; i++)
                    if (history.ItemUnlocked(incItems[i]))
                    {
                        var it = LDB.items.Select(incItems[i]);
                        if (it != null && it.Ability > sk) sk = it.Ability;
                    }
            // When no listed spray is unlocked, sk stays 0 and index 0 of each table applies; a
            // table value of 0.25 would give a factor of 1.25.
            incMul = 1f + (float)Cargo.incTableMilli[sk];
            accMul = 1f + (float)Cargo.accTableMilli[sk];

            // Stack output: 4 once tech 1607 is unlocked, else 1, raised to the
            // history's own figure where that is higher.
            stackOut = history.TechUnlocked(1607) ? 4 : 1;
            if (history.inserterStackOutput > stackOut) stackOut = history.inserterStackOutput;

            miningScale = history.miningSpeedScale;
        }

        // ---- the count ------------------------------------------------------

        // Advance the count until the budget is spent, then publish if complete.
        public static bool Step(GameData data)
        {
            // Returns true only on the call that completes and publishes a pass.
            if (!running || data == null) return false;

            // Recomputed on each call, so a change to BudgetMs takes effect on the next Step.
            budgetTicks = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
            startStamp = Stopwatch.GetTimestamp();
            sinceCheck = 0;

            while (fPos < factories.Count)
            {
                int fi = factories[fPos];
                // An index at or beyond factoryCount, or an empty slot, is skipped as if its count
                // had finished.
                var f = fi < data.factoryCount ? data.factories[fi] : null;
                if (f == null) { NextFactory(); continue; }

                // A factory revisited in a later Step reuses its partial totals instead of
                // starting over.
                if (!counting.TryGetValue(fi, out var acc)) counting[fi] = acc = new double[items.Count];

                bool stageDone;
                try { stageDone = CountStage(data, f, acc); }
                catch { stageDone = true; }   // a factory mid-teardown must not wedge the count

                if (stageDone)
                {
                    stage++; cursor = 1;
                    if (stage >= StageCount) NextFactory();
                }
                // Checked after every stage attempt, finished or not. If the last factory ends
                // just as time runs out, the next Step skips the loop and publishes at once.
                if (OutOfTime(force: true)) return false;
            }

            // Complete. Publish: the swap is what makes a reader see a whole number.
            done = new Dictionary<int, double[]>(counting);
            // Cloned together with done so the pair always matches, even after the next Begin
            // rewrites slotOf.
            doneSlotOf = (int[])slotOf.Clone();
            counting.Clear();
            running = false;
            Generation++;
            return true;
        }

        private static void NextFactory()
        {
            fPos++; stage = 0; cursor = 1;
        }

        // The clock is read every CheckEvery components, not on every one.
        private static bool OutOfTime(bool force = false)
        {
            // A forced check also resets the count; the count otherwise carries across stages
            // within one Step.
            if (!force && ++sinceCheck < CheckEvery) return false;
            sinceCheck = 0;
            return Stopwatch.GetTimestamp() - startStamp >= budgetTicks;
        }

        private static void Add(double[] acc, int itemId, double speed)
        {
            // Out-of-range and unwatched ids are ignored, so callers may pass every product of a
            // recipe.
            if (itemId < 1 || itemId >= MaxItemId) return;
            int i = slotOf[itemId];
            if (i > 0) acc[i - 1] += speed;
        }

        private static bool Watched(int itemId)
            => itemId > 0 && itemId < MaxItemId && slotOf[itemId] > 0;

        // Count one component class for one factory; return true when the class is
        // exhausted and it may move on.
        private static bool CountStage(GameData data, PlanetFactory f, double[] acc)
        {
            var factory = f.factorySystem;
            var pcPool = f.powerSystem.consumerPool;

            switch (stage)
            {
                case 0: // assemblers

                    var asm = factory.assemblerPool;
                    // An early false leaves cursor on the component not yet counted, which the
                    // next Step counts first.
                    while (cursor < factory.assemblerCursor)
                    {
                        if (OutOfTime()) return false;
                        ref var a = ref asm[cursor];
                        if (a.id == cursor && a.recipeId > 0 && a.recipeExecuteData != null && pcPool[a.pcId].networkId > 0)
                        {
                            var rd = a.recipeExecuteData;
                            var pr = rd.products;
                            bool wants = false;
                            // Products are scanned first, so recipes with no watched product cost
                            // no rate arithmetic.
                            for (int j = 0; j < pr.Length; j++) wants |= Watched(pr[j]);

                            if (wants)
                            {
                                bool prod = rd.productive && !a.forceAccMode;
                                // For example, speed 1 and timeSpend 120 give 30 a minute, which
                                // is then multiplied by each product count.
                                float sp = 3600f * a.speed / rd.timeSpend;
                                // A sprayed machine gets the productive factor when the recipe
                                // allows it and acceleration is not forced; otherwise it gets the
                                // speed factor.
                                if (a.incUsed) sp = prod ? sp * incMul : sp * accMul;
                                for (int j = 0; j < pr.Length; j++) Add(acc, pr[j], sp * rd.productCounts[j]);
                            }
                        }
                        cursor++;
                    }
                    return true;

                case 1: // matrix labs - the same equation, through the recipe of the moment
                {
                    var labs = factory.labPool;
                    while (cursor < factory.labCursor)
                    {
                        if (OutOfTime()) return false;
                        ref var l = ref labs[cursor];
                        // Labs not in matrix mode are skipped.
                        if (l.id == cursor && l.matrixMode && l.recipeExecuteData != null && pcPool[l.pcId].networkId > 0)
                        {
                            var rd = l.recipeExecuteData;
                            var pr = rd.products;
                            bool wants = false;
                            for (int j = 0; j < pr.Length; j++) wants |= Watched(pr[j]);

                            if (wants)
                            {
                                bool prod = rd.productive && !l.forceAccMode;
                                float sp = 3600f * l.speed / rd.timeSpend;
                                if (l.incUsed) sp = prod ? sp * incMul : sp * accMul;
                                for (int j = 0; j < pr.Length; j++) Add(acc, pr[j], sp * rd.productCounts[j]);
                            }
                        }
                        cursor++;
                    }
                    return true;
                }

                case 2: // miners
                {
                    var miners = factory.minerPool;
                    var veins = f.veinPool;
                    int water = f.planet.waterItemId;
                    while (cursor < factory.minerCursor)
                    {
                        if (OutOfTime()) return false;
                        ref var mn = ref miners[cursor];
                        if (mn.id == cursor && pcPool[mn.pcId].networkId > 0)
                        {
                            // The product the miner is making at this instant.
                            int item = 0; double sp = 0;
                            switch (mn.type)
                            {
                                case EMinerType.Vein:
                                    // A miner with no veins gets item 0 and adds nothing. Period
                                    // 3600 with scale 1, speed 1 and 6 veins gives 6 a minute.
                                    item = mn.veinCount > 0 ? veins[mn.veins[mn.currentVeinIndex]].productId : 0;
                                    sp = 3600.0 / mn.period * miningScale * mn.speed * mn.veinCount; break;
                                case EMinerType.Oil:
                                    item = veins[mn.veins[0]].productId;
                                    // The rate also scales with the vein's amount and the oil
                                    // multiplier.
                                    sp = 3600.0 / mn.period * miningScale * mn.speed * veins[mn.veins[0]].amount * VeinData.oilSpeedMultiplier; break;
                                case EMinerType.Water:
                                    item = water;
                                    sp = 3600.0 / mn.period * miningScale * mn.speed; break;
                            }
                            // Any miner type not handled above leaves item 0, which Watched
                            // rejects.
                            if (Watched(item)) Add(acc, item, (float)sp);
                        }
                        cursor++;
                    }
                    return true;
                }

                case 3: // fractionators
                {
                    var frs = factory.fractionatorPool;
                    while (cursor < factory.fractionatorCursor)
                    {
                        if (OutOfTime()) return false;
                        ref var fr = ref frs[cursor];
                        if (fr.id == cursor && pcPool[fr.pcId].networkId > 0 && Watched(fr.productId))
                            Add(acc, fr.productId, 1800f * (fr.incUsed ? accMul : 1f) * fr.produceProb * stackOut);
                        cursor++;
                    }
                    return true;
                }

                case 4: // generators that make a product
                {
                    var gens = f.powerSystem.genPool;
                    while (cursor < f.powerSystem.genCursor)
                    {
                        if (OutOfTime()) return false;
                        ref var g = ref gens[cursor];
                        if (g.id == cursor && g.networkId > 0 && g.gamma && g.productId > 0 && Watched(g.productId))
                            Add(acc, g.productId, 3600f * g.capacityCurrentTick / g.productHeat);
                        cursor++;
                    }
                    return true;
                }

                case 5: // orbital collectors
                {
                    var tr = f.transport;
                    var stations = tr.stationPool;
                    double total = f.planet.gasTotalHeat;
                    double cost = tr.collectorsWorkCost;
                    // The collectors' throttle: with no heat above the work cost it stays at 1.
                    float coef = total - cost <= 0 ? 1f
                        : (float)((miningScale * total - cost) / (total - cost));
                    // With total 100, cost 20 and miningScale 1.5, coef = (150 − 20) / 80 = 1.625.
                    // This loop has no clock check, so it finishes the whole pool in one call.
                    while (cursor < tr.stationCursor)
                    {
                        var s = stations[cursor];
                        // A pool slot may be empty.
                        if (s != null && s.id == cursor && s.isCollector && s.collectionIds != null)
                            for (int i = 0; i < s.collectionIds.Length; i++)
                                if (Watched(s.collectionIds[i])) Add(acc, s.collectionIds[i], 3600f * s.collectionPerTick[i] * coef);
                        cursor++;
                    }
                    return true;
                }

                default:
                    // A stage outside 0..5 counts nothing and reports done.
                    return true;
            }
        }

        // ---- reading --------------------------------------------------------

        // The last completed count for `itemId` across the factories counted.
        public static bool TryRead(int itemId, List<int> factoryIndices, out double max)
        {
            // Fails with max 0 for an out-of-range id, for an item missing from the published
            // pass, or for any listed factory that pass did not include. An empty list succeeds
            // with 0.
            max = 0;
            if (itemId < 1 || itemId >= MaxItemId) return false;
            int slot = doneSlotOf[itemId];
            if (slot <= 0) return false;

            double sum = 0;
            foreach (var fi in factoryIndices)
            {
                if (!done.TryGetValue(fi, out var acc)) return false;
                // Per-factory totals simply add, so 30 and 45 give 75.
                sum += acc[slot - 1];
            }
            max = sum;
            return true;
        }
    }
}
