/*
 * Gathers per-factory counts for a chosen set of items and factories, spreading the work over many
 * ticks. Begin fixes the worklist and gives each item id a slot. Step then walks each factory
 * through seventeen component stages. Whenever the per-tick clock budget runs out, it resumes
 * later from the saved factory position, stage, cursor and path offset. Counts build up in
 * per-factory arrays indexed by slot. After the last factory, Publish adds a one-shot player count
 * and snapshots everything, and TryRead sums only from that snapshot, so a pass in progress never
 * shows half-counted figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DashboardAlarms
{
    /// <summary>Counts stored stock for Stock rules in staged, time-sliced passes on the sim thread.
    ///
    /// A pass runs the stages of each listed factory within a small time budget per tick. When the budget
    /// is spent, the stage keeps its cursor and carries on next tick. Until a pass has been published,
    /// reads return "not yet". The big walks check the clock inside themselves.</summary>
    internal static class StockCounter
    {
        /// <summary>Time budget per tick for a pass, in milliseconds.</summary>
        public static double BudgetMs = 0.15;
        /// <summary>
        /// Must equal the number of cases in CountStage, 0 to 16. Step moves to the next factory
        /// once stage reaches this value.
        /// </summary>
        private const int StageCount = 17;
        /// <summary>
        /// Non-forced checks read the clock only on every 256th call, so a stage can run up to 255
        /// elements past the budget before it notices.
        /// </summary>
        private const int CheckEvery = 256;        // clock check cadence, inside the big stages
        /// <summary>
        /// Item ids at or above this value, or at or below zero, are dropped by Begin, Add and
        /// TryRead.
        /// </summary>
        private const int MaxItemId = 12000;
        /// <summary>
        /// Maps an item id to its 1-based position in items, with 0 meaning not watched. For
        /// example, wanting 1101 then 1102 sets slotOf[1101] = 1 and slotOf[1102] = 2, and their
        /// counts land in acc[0] and acc[1].
        /// </summary>
        private static readonly int[] slotOf = new int[MaxItemId];
        private static readonly List<int> items = new List<int>();
        private static readonly List<int> factories = new List<int>();
        /// <summary>
        /// Per-factory accumulators for the pass in progress, each sized to items.Count. They are
        /// kept across ticks so that a resumed stage adds to the same array.
        /// </summary>
        private static readonly Dictionary<int, long[]> counting = new Dictionary<int, long[]>();
        private static Dictionary<int, long[]> done = new Dictionary<int, long[]>();       // factory to counts, the last published pass
        /// <summary>
        /// Empty until the first publish. TryRead never indexes it before then, because doneSlotOf
        /// stays all zero until Publish.
        /// </summary>
        private static long[] donePlayer = new long[0];
        /// <summary>
        /// Copy of the item list taken at publish.
        /// </summary>
        private static List<int> doneItems = new List<int>();
        /// <summary>
        /// Slot map frozen at publish, so a later Begin that rewrites slotOf does not change which
        /// array position a read uses.
        /// </summary>
        private static int[] doneSlotOf = new int[MaxItemId];
        private static bool running;
        private static int fPos;       // position in the worklist
        private static int stage;       // which factory stage, 0 .. StageCount-1
        private static int cursor;      // the stage's own cursor
        private static int sub;         // inside a stage's element, only for the path buffer walk
        /// <summary>
        /// Clock ticks allowed this tick, the start stamp of the tick and the calls since the last
        /// clock read. Step sets all three at its top.
        /// </summary>
        private static long budgetTicks;
        private static long startStamp;
        private static int sinceCheck;

        public static bool Running { get { return running; } }
        /// <summary>
        /// Rises by one at each publish and returns to 0 on Reset, so a caller can spot a fresh
        /// result by comparing it with the value it last saw.
        /// </summary>
        public static int Generation { get; private set; }

        /// <summary>
        /// Drops any pass in progress and all published results, so every TryRead returns false
        /// until a new pass publishes.
        /// </summary>
        public static void Reset()
        {
            running = false;
            counting.Clear();
            done = new Dictionary<int, long[]>();
            donePlayer = new long[0];
            doneItems = new List<int>();
            doneSlotOf = new int[MaxItemId];
            Generation = 0;
        }

        /// <summary>Start a pass for a worklist: the distinct item ids and the distinct factory indices the
        /// batch reads. Returns at once, nothing is counted yet. Does nothing while a pass runs.</summary>
        public static void Begin(IEnumerable<int> wantItems, IEnumerable<int> wantFactories)
        {
            if (running) return;
            // Clears the old slot marks before items is emptied. Without this, ids from the last
            // worklist would still look watched, and Add would write them at stale slots in the
            // new arrays.
            for (int i = 0; i < items.Count; i++) slotOf[items[i]] = 0;
            items.Clear();
            foreach (var id in wantItems)
                if (id > 0 && id < MaxItemId && slotOf[id] == 0) { items.Add(id); slotOf[id] = items.Count; }
            factories.Clear();
            var seen = new HashSet<int>();
            foreach (var f in wantFactories)
                if (f >= 0 && seen.Add(f)) factories.Add(f);
            // With no valid item id no pass starts: running stays false, Step does nothing and the
            // old published results stay readable.
            if (items.Count == 0) return;
            counting.Clear();
            // cursor starts at 1 because every stage skips index 0 of its pool.
            fPos = 0; stage = 0; cursor = 1; sub = 0;
            running = true;
        }

        /// <summary>Run one tick of the pass on the sim thread. True when the whole pass is done, the result
        /// published and Generation bumped. False while the pass runs on.</summary>
        public static bool Step(GameData data)
        {
            // Returns false before any work when no pass runs, so this can be called every tick.
            if (!running || data == null) return false;
            // Recomputed each tick, so a change to BudgetMs applies from the next tick. At 0.15 ms
            // and a Stopwatch frequency of 10,000,000 per second this gives 1,500 ticks.
            budgetTicks = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
            startStamp = Stopwatch.GetTimestamp();
            sinceCheck = 0;
            // The loop resumes at the saved fPos and stage, so one pass may span many calls before
            // the last factory is done.
            while (fPos < factories.Count)
            {
                int fi = factories[fPos];
                // An index past factoryCount, or an empty factory slot, is skipped without an
                // accumulator, so TryRead later returns false for any read that lists it.
                PlanetFactory f = fi < data.factoryCount ? data.factories[fi] : null;
                if (f == null) { NextFactory(); continue; }
                // The array is created at the first stage of a factory and reused by its later
                // stages and ticks.
                if (!counting.TryGetValue(fi, out long[] acc)) counting[fi] = acc = new long[items.Count];
                bool finished;
                // A throw ends only the current stage. Counts added before it stay in acc, and the
                // pass goes on with the next stage.
                try { finished = CountStage(f, acc); }
                catch { finished = true; }      // never loop on one bad stage
                // A finished stage resets cursor and sub for the next stage. An unfinished one
                // keeps them, so the next tick resumes at the same element.
                if (finished)
                {
                    stage++; cursor = 1; sub = 0;
                    if (stage >= StageCount) NextFactory();
                }
                // Forced clock check after each stage, since a short stage may end before its own
                // every-256th check fires.
                if (OutOfTime(true)) return false;
            }
            // Reached only once every listed factory has been stepped past. The same call
            // publishes and returns true.
            Publish(data);
            return true;
        }

        private static void NextFactory() { fPos++; stage = 0; cursor = 1; sub = 0; }

        /// <summary>Time check, every CheckEvery calls or on request. True when the budget is spent.</summary>
        private static bool OutOfTime(bool force = false)
        {
            // sinceCheck is shared by all stages within a tick, so the 256-call count carries over
            // from one stage to the next.
            if (!force && ++sinceCheck < CheckEvery) return false;
            sinceCheck = 0;
            return Stopwatch.GetTimestamp() - startStamp >= budgetTicks;
        }

        private static void Add(long[] acc, int itemId, long count)
        {
            // Drops out-of-range ids, non-positive counts and unwatched ids. A watched id adds to
            // acc[slot - 1].
            if (itemId <= 0 || itemId >= MaxItemId || count <= 0) return;
            int slot = slotOf[itemId];
            if (slot > 0) acc[slot - 1] += count;
        }

        private static bool Watched(int itemId) { return itemId > 0 && itemId < MaxItemId && slotOf[itemId] > 0; }

        // ------------------------------------------------------------------ stages
        /// <summary>Count one stage. True when the stage is over. A stage that returns false used its whole
        /// time budget and is carried on next tick.</summary>
        private static bool CountStage(PlanetFactory f, long[] acc)
        {
            // Each case walks its pool from the saved cursor up to the pool's own cursor. It
            // counts an element only when the element's id equals its index, which skips empty
            // entries. On the time limit it returns false with cursor still on the unprocessed
            // element, so that element is counted once, next tick.
            FactorySystem fs = f.factorySystem;
            switch (stage)
            {
                case 0:
                {   // assemblers, served inputs and produced leftovers
                    AssemblerComponent[] pool = fs.assemblerPool;
                    while (cursor < fs.assemblerCursor)
                    {
                        if (OutOfTime()) return false;
                        ref AssemblerComponent a = ref pool[cursor];
                        // served and produced are read at the same index as requires and products.
                        if (a.id == cursor && a.recipeId > 0 && a.recipeExecuteData != null)
                        {
                            int[] req = a.recipeExecuteData.requires;
                            for (int k = 0; k < req.Length; k++) if (a.served[k] > 0) Add(acc, req[k], a.served[k]);
                            int[] pro = a.recipeExecuteData.products;
                            for (int k = 0; k < pro.Length; k++) if (a.produced[k] > 0) Add(acc, pro[k], a.produced[k]);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 1:
                {   // labs, both modes. A matrix lab counts its recipe's served inputs and produced
                    // leftovers, as an assembler does; a research lab counts whole matrix units, 3600 each.
                    LabComponent[] pool = fs.labPool;
                    int[] matrixPoints = LabComponent.matrixPoints;
                    while (cursor < fs.labCursor)
                    {
                        if (OutOfTime()) return false;
                        ref LabComponent lab = ref pool[cursor];
                        if (lab.id == cursor)
                        {
                            if (lab.matrixMode)
                            {
                                if (lab.recipeExecuteData != null)
                                {
                                    int[] req = lab.recipeExecuteData.requires;
                                    for (int k = 0; k < req.Length; k++)
                                        if (lab.served[k] > 0) Add(acc, req[k], lab.served[k]);
                                    int[] pro = lab.recipeExecuteData.products;
                                    for (int k = 0; k < pro.Length; k++)
                                        if (lab.produced[k] > 0) Add(acc, pro[k], lab.produced[k]);
                                }
                            }
                            else if (lab.researchMode)
                            {
                                // Integer division drops partial units: 7,500 served counts as 2,
                                // and anything under 3,600 counts as nothing.
                                for (int m = 0; m < matrixPoints.Length; m++)
                                    if (lab.matrixServed[m] >= 3600) Add(acc, LabComponent.matrixIds[m], lab.matrixServed[m] / 3600);
                            }
                        }
                        cursor++;
                    }
                    return true;
                }
                case 2:
                {   // miners
                    MinerComponent[] pool = fs.minerPool;
                    while (cursor < fs.minerCursor)
                    {
                        if (OutOfTime()) return false;
                        if (pool[cursor].id == cursor && pool[cursor].productId > 0 && pool[cursor].productCount > 0)
                            Add(acc, pool[cursor].productId, pool[cursor].productCount);
                        cursor++;
                    }
                    return true;
                }
                case 3:
                {   // fractionators
                    FractionatorComponent[] pool = fs.fractionatorPool;
                    while (cursor < fs.fractionatorCursor)
                    {
                        if (OutOfTime()) return false;
                        ref FractionatorComponent fr = ref pool[cursor];
                        if (fr.id == cursor)
                        {
                            // The input and output fluid of one fractionator are summed under the
                            // same fluid id.
                            if (fr.fluidId > 0 && (fr.fluidInputCount > 0 || fr.fluidOutputCount > 0)) Add(acc, fr.fluidId, fr.fluidInputCount + fr.fluidOutputCount);
                            if (fr.productId > 0 && fr.productOutputCount > 0) Add(acc, fr.productId, fr.productOutputCount);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 4:
                {   // ejectors
                    EjectorComponent[] pool = fs.ejectorPool;
                    while (cursor < fs.ejectorCursor)
                    {
                        if (OutOfTime()) return false;
                        if (pool[cursor].id == cursor && pool[cursor].bulletId > 0 && pool[cursor].bulletCount > 0)
                            Add(acc, pool[cursor].bulletId, pool[cursor].bulletCount);
                        cursor++;
                    }
                    return true;
                }
                case 5:
                {   // launch silos
                    SiloComponent[] pool = fs.siloPool;
                    while (cursor < fs.siloCursor)
                    {
                        if (OutOfTime()) return false;
                        if (pool[cursor].id == cursor && pool[cursor].bulletId > 0 && pool[cursor].bulletCount > 0)
                            Add(acc, pool[cursor].bulletId, pool[cursor].bulletCount);
                        cursor++;
                    }
                    return true;
                }
                case 6:
                {   // power generators: fuel, product and catalyst
                    PowerSystem ps = f.powerSystem;
                    PowerGeneratorComponent[] pool = ps.genPool;
                    while (cursor < ps.genCursor)
                    {
                        if (OutOfTime()) return false;
                        ref PowerGeneratorComponent g = ref pool[cursor];
                        if (g.id == cursor)
                        {
                            if (g.fuelId > 0 && g.fuelCount > 0) Add(acc, g.fuelId, g.fuelCount);
                            // productCount is a float and is cut toward zero, so 2.7 counts as 2.
                            if (g.productId > 0 && g.productCount > 0f) Add(acc, g.productId, (int)g.productCount);
                            if (g.catalystId > 0 && g.catalystCount > 0) Add(acc, g.catalystId, g.catalystCount);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 7:
                {   // power exchangers
                    PowerSystem ps = f.powerSystem;
                    PowerExchangerComponent[] pool = ps.excPool;
                    while (cursor < ps.excCursor)
                    {
                        if (OutOfTime()) return false;
                        ref PowerExchangerComponent x = ref pool[cursor];
                        if (x.id == cursor)
                        {
                            if (x.emptyId > 0 && x.emptyCount > 0) Add(acc, x.emptyId, x.emptyCount);
                            if (x.fullId > 0 && x.fullCount > 0) Add(acc, x.fullId, x.fullCount);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 8:
                {   // belts, a path holds items over several indices
                    CargoTraffic tr = f.cargoTraffic;
                    CargoPath[] paths = tr.pathPool;
                    Cargo[] cargoPool = tr.container.cargoPool;
                    // This stage reads the clock only inside a path's buffer walk, not between
                    // paths.
                    while (cursor < tr.pathCursor)
                    {
                        CargoPath p = paths[cursor];
                        if (p != null && p.id == cursor)
                        {
                            byte[] buf = p.buffer;
                            int len = p.pathLength;      // only buffer[0 .. pathLength-1] is live
                            // Resumes inside the same path at the offset saved when the budget ran
                            // out last tick.
                            int i = sub;
                            while (i < len)
                            {
                                // Saving i in sub makes the next tick restart at this byte rather
                                // than at the start of the path.
                                if (OutOfTime()) { sub = i; return false; }
                                byte b = buf[i];
                                // A zero byte moves the walk ahead 5 bytes.
                                if (b == 0) { i += 5; continue; }
                                // Any byte other than 0 or 246 to 250 ends the walk of this path.
                                if (b != 250 && !(246 <= b && b < 250)) break;
                                // A byte from 246 to 249 moves ahead by 250 minus its value, so
                                // 247 moves 3 bytes.
                                if (b != 250) i += 250 - b;
                                // The four bytes after i, each less one, form the cargo index in
                                // base 100. For example, bytes 3, 1, 1, 1 give 2, and bytes 1, 2,
                                // 1, 1 give 100.
                                int c = buf[i+1] - 1 + (buf[i+2] - 1) * 100 + (buf[i+3] - 1) * 10000 + (buf[i+4] - 1) * 1000000;
                                if (cargoPool[c].item > 0 && cargoPool[c].stack > 0)
                                    Add(acc, cargoPool[c].item, cargoPool[c].stack);
                                // After a counted cargo the walk moves ahead 10 bytes.
                                i += 10;
                            }
                        }
                        // sub returns to 0 so the next path is walked from its start.
                        cursor++; sub = 0;
                    }
                    return true;
                }
                case 9:
                {   // spray coaters
                    CargoTraffic tr = f.cargoTraffic;
                    SpraycoaterComponent[] pool = tr.spraycoaterPool;
                    while (cursor < tr.spraycoaterCursor)
                    {
                        if (OutOfTime()) return false;
                        ref SpraycoaterComponent q = ref pool[cursor];
                        // Requiring incCount to be at least incSprayTimes makes the added count at
                        // least 1. The division is integer, so 250 over 60 counts as 4.
                        if (q.id == cursor && q.incItemId > 0 && q.incSprayTimes > 0 && q.incCount >= q.incSprayTimes)
                            Add(acc, q.incItemId, q.incCount / q.incSprayTimes);
                        cursor++;
                    }
                    return true;
                }
                case 10:
                {   // storage grids, watched items only
                    FactoryStorage fst = f.factoryStorage;
                    StorageComponent[] pool = fst.storagePool;
                    while (cursor < fst.storageCursor)
                    {
                        if (OutOfTime()) return false;
                        StorageComponent s = pool[cursor];
                        if (s != null && s.id == cursor)
                        {
                            // The whole grid of one storage is walked with no clock check, so this
                            // stage can pause only between storages.
                            StorageComponent.GRID[] g = s.grids;
                            for (int i = 0; i < s.size; i++)
                                if (g[i].count > 0 && Watched(g[i].itemId)) Add(acc, g[i].itemId, g[i].count);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 11:
                {   // fluid tanks
                    FactoryStorage fst = f.factoryStorage;
                    TankComponent[] pool = fst.tankPool;
                    while (cursor < fst.tankCursor)
                    {
                        if (OutOfTime()) return false;
                        if (pool[cursor].id == cursor && pool[cursor].fluidId > 0 && pool[cursor].fluidCount > 0)
                            Add(acc, pool[cursor].fluidId, pool[cursor].fluidCount);
                        cursor++;
                    }
                    return true;
                }
                case 12:
                {   // dispensers, couriers in flight and the holdup package
                    PlanetTransport pt = f.transport;
                    DispenserComponent[] rs = pt.dispenserPool;
                    while (cursor < pt.dispenserCursor)
                    {
                        if (OutOfTime()) return false;
                        DispenserComponent r = rs[cursor];
                        if (r != null && r.id == cursor)
                        {
                            CourierData[] wc = r.workCourierDatas;
                            // Only the first workCourierCount entries are read.
                            for (int i = 0; i < r.workCourierCount; i++)
                                if (wc[i].itemId > 0 && wc[i].itemCount > 0) Add(acc, wc[i].itemId, wc[i].itemCount);
                            DispenserStore[] hp = r.holdupPackage;
                            // Entries go to Add unchecked, and Add drops zero or negative ids and
                            // counts.
                            for (int i = 0; i < r.holdupItemCount; i++) Add(acc, hp[i].itemId, hp[i].count);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 13:
                {   // logistic stations and their vessels
                    PlanetTransport pt = f.transport;
                    StationComponent[] ss = pt.stationPool;
                    while (cursor < pt.stationCursor)
                    {
                        if (OutOfTime()) return false;
                        StationComponent s = ss[cursor];
                        if (s != null && s.id == cursor)
                        {
                            StationStore[] st = s.storage;
                            for (int i = 0; i < st.Length; i++) if (st[i].itemId > 0 && st[i].count > 0) Add(acc, st[i].itemId, st[i].count);
                            DroneData[] wd = s.workDroneDatas;
                            for (int i = 0; i < s.workDroneCount; i++) if (wd[i].itemId > 0 && wd[i].itemCount > 0) Add(acc, wd[i].itemId, wd[i].itemCount);
                            // Fixed item ids are credited here, each under its own id: the warper
                            // count, then idle plus working drones, then idle plus working ships.
                            if (s.warperCount > 0) Add(acc, 1210, s.warperCount);
                            if (s.idleDroneCount > 0 || s.workDroneCount > 0) Add(acc, 5001, s.idleDroneCount + s.workDroneCount);
                            if (s.idleShipCount > 0 || s.workShipCount > 0) Add(acc, 5002, s.idleShipCount + s.workShipCount);
                        }
                        cursor++;
                    }
                    return true;
                }
                case 14:
                {   // inserters, the items they hold
                    InserterComponent[] pool = fs.inserterPool;
                    while (cursor < fs.inserterCursor)
                    {
                        if (OutOfTime()) return false;
                        if (pool[cursor].id == cursor && pool[cursor].itemId > 0 && pool[cursor].itemCount > 0)
                            Add(acc, pool[cursor].itemId, pool[cursor].itemCount);
                        cursor++;
                    }
                    return true;
                }
                case 15:
                {   // turrets
                    // Turret and battle-module pools carry their own buffer and cursor rather than
                    // a pool and cursor field pair.
                    TurretComponent[] pool = f.defenseSystem.turrets.buffer;
                    int cnt = f.defenseSystem.turrets.cursor;
                    while (cursor < cnt)
                    {
                        if (OutOfTime()) return false;
                        if (pool[cursor].id == cursor && pool[cursor].itemId > 0 && pool[cursor].itemCount > 0)
                            Add(acc, pool[cursor].itemId, pool[cursor].itemCount);
                        cursor++;
                    }
                    return true;
                }
                case 16:
                {   // ground battle modules
                    CombatModuleComponent[] pool = f.combatGroundSystem.combatModules.buffer;
                    int cnt = f.combatGroundSystem.combatModules.cursor;
                    while (cursor < cnt)
                    {
                        if (OutOfTime()) return false;
                        CombatModuleComponent m = pool[cursor];
                        if (m != null && m.id == cursor)
                        {
                            // Only the fighters of fleet 0 of each module are read here.
                            ModuleFighter[] fr = m.moduleFleets[0].fighters;
                            for (int i = 0; i < fr.Length; i++) if (fr[i].itemId > 0 && fr[i].count > 0) Add(acc, fr[i].itemId, fr[i].count);
                        }
                        cursor++;
                    }
                    return true;
                }
            }
            // A stage number outside 0 to 16 counts nothing and reports itself finished.
            return true;
        }

        private static void CountGrid(StorageComponent s, long[] acc)
        {
            if (s == null || s.grids == null) return;
            StorageComponent.GRID[] g = s.grids;
            // Walks up to the smaller of size and the grid array's length, so a grid shorter than
            // size is not overrun.
            for (int i = 0; i < s.size && i < g.Length; i++) if (g[i].count > 0) Add(acc, g[i].itemId, g[i].count);
        }
        private static void CountFleets(ModuleFleet[] fleets, long[] acc)
        {
            // A null fleet list, and any fleet without a fighter array, is skipped.
            if (fleets == null) return;
            for (int i = 0; i < fleets.Length; i++)
            {
                ModuleFighter[] f = fleets[i].fighters;
                if (f == null) continue;
                for (int j = 0; j < f.Length; j++) if (f[j].count > 0) Add(acc, f[j].itemId, f[j].count);
            }
        }

        /// <summary>The player side: inventory, hand, delivery package, mecha internal storages and fleets.
        /// Kept apart from the factory counts and added on read when asked for.</summary>
        private static long[] CountPlayer(GameData data)
        {
            // Counted in one go at publish, not time-sliced, and sized to the current item slots
            // so it lines up with the factory arrays.
            long[] acc = new long[items.Count];
            try
            {
                Player p = data.mainPlayer;
                CountGrid(p.package, acc);
                DeliveryPackage.GRID[] dg = p.deliveryPackage.grids;
                // The delivery package is walked over its full array length.
                for (int i = 0; i < dg.Length; i++) if (dg[i].count > 0) Add(acc, dg[i].itemId, dg[i].count);
                CountGrid(p.mecha.reactorStorage, acc);
                CountGrid(p.mecha.warpStorage, acc);
                CountGrid(p.mecha.ammoStorage, acc);
                CountGrid(p.mecha.bombStorage, acc);
                CountGrid(p.mecha.fighterStorage, acc);
                CountFleets(p.mecha.groundCombatModule.moduleFleets, acc);
                CountFleets(p.mecha.spaceCombatModule.moduleFleets, acc);
                if (p.inhandItemId > 0 && p.inhandItemCount > 0) Add(acc, p.inhandItemId, p.inhandItemCount);
            }
            catch { }
            return acc;
        }

        private static void Publish(GameData data)
        {
            // The pass stops before the snapshot, so Step does nothing until the next Begin.
            running = false;
            donePlayer = CountPlayer(data);
            // A new dictionary replaces done, which leaves any reference to the old one unchanged.
            // The count arrays move across, and counting is emptied for the next pass.
            done = new Dictionary<int, long[]>(counting);
            counting.Clear();
            // The item list and slot map are copied so the next Begin, which rewrites both, leaves
            // the published slots readable.
            doneItems = new List<int>(items);
            doneSlotOf = (int[])slotOf.Clone();
            Generation++;
        }

        /// <summary>Sum an item over a set of factories from the published counts. False, until a pass has
        /// published and counted every listed factory.</summary>
        public static bool TryRead(int itemId, List<int> factoryIndices, bool includePlayer, out double stock)
        {
            stock = 0;
            if (itemId <= 0 || itemId >= MaxItemId) return false;
            // Before any publish doneSlotOf is all zero, so every item returns false here.
            int slot = doneSlotOf[itemId];
            if (slot <= 0) return false;
            long total = 0;
            foreach (var f in factoryIndices)
            {
                // A single listed factory without a published array makes the whole read false,
                // even when the others have counts.
                if (!done.TryGetValue(f, out long[] c)) return false;
                total += c[slot - 1];
            }
            // Example: for an item in slot 2, with factories 0 and 3 holding 40 and 15 in position
            // 1 and a player figure of 5, stock is 60. An empty factory list gives just the player
            // figure, or 0 without it, and still returns true.
            if (includePlayer) total += donePlayer[slot - 1];
            stock = total;
            return true;
        }
    }
}
