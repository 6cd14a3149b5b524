/*
 * Reads the numbers that dashboard charts show, for the alarms. Rate charts are summed per minute
 * from the game's per-factory production statistics over the factories that CollectFactories picks
 * from the chart's area filter, stock charts are summed from the plan's detailed storage counts,
 * and maximum output comes from the plan's own calculation. The remaining helpers map a chart's
 * area filter to whether it includes the player and to display names for items, areas and rate
 * windows.
 */
using System.Collections.Generic;

namespace DashboardAlarms
{
    // Reads the same numbers the dashboard charts show, straight from the game's statistics
    // and the charts' stat plans.
    public static class StatReader
    {
        /// <summary>
        /// Reused by each TryReadRates call; CollectFactories clears and refills it, so its
        /// contents only hold until the next call.
        /// </summary>
        private static readonly List<int> factoryScratch = new List<int>();

        // First index of the production and consumption totals in a product's total array;
        // the rate level is added to them.
        private const int ProductionLastMinute = 1;
        /// <summary>
        /// Production totals start at slot 1 and consumption at slot 8, so for rate level 2 the
        /// sums read slots 3 and 10.
        /// </summary>
        private const int ConsumptionLastMinute = 8;

        // Minutes each rate level spans, to turn its total into a per-minute rate.
        private static readonly double[] LevelMinutes = new double[] { 1, 10, 60, 600, 6000 };

        /// <summary>
        /// Indexed by RateLevel, in the same order as LevelMinutes.
        /// </summary>
        private static readonly string[] LevelNamesEn = new string[] { "1-minute", "10-minute", "1-hour", "10-hour", "100-hour" };
        private static readonly string[] LevelNamesZh = new string[] { "1 分钟", "10 分钟", "1 小时", "10 小时", "100 小时" };

        /// <summary>
        /// Only these two plan types are handled; every helper below returns 0 for any other plan.
        /// </summary>
        public static bool SupportsRate(StatPlan plan) { return plan is AstroItemProductionStatPlan; }
        public static bool SupportsStock(StatPlan plan) { return plan is AstroStorageStatPlan; }
        public static bool IsSupported(StatPlan plan) { return SupportsRate(plan) || SupportsStock(plan); }

        public static int ItemId(StatPlan plan)
        {
            if (plan is AstroItemProductionStatPlan rate) { return rate.itemId; }
            if (plan is AstroStorageStatPlan stock) { return stock.itemId; }
            return 0;
        }

        public static int AstroFilter(StatPlan plan)
        {
            if (plan is AstroItemProductionStatPlan rate) { return rate.astroFilter; }
            if (plan is AstroStorageStatPlan stock) { return stock.astroFilter; }
            return 0;
        }

        private static string[] LevelNames => L.Zh ? LevelNamesZh : LevelNamesEn;

        // Levels outside 0..4 fall back to the 1-minute window.
        public static int RateLevel(AstroItemProductionStatPlan plan)
        {
            // A timeLevel of 7 or -1 reads as level 0, keeping array indexing in range.
            return plan.timeLevel < 0 || plan.timeLevel > 4 ? 0 : plan.timeLevel;
        }

        public static string RateWindowName(AstroItemProductionStatPlan plan)
        {
            return LevelNames[RateLevel(plan)];
        }

        // Per-minute production and consumption over the chart's window, summed over every factory
        // the chart includes.
        public static bool TryReadRates(GameData data, AstroItemProductionStatPlan plan, out double production, out double consumption)
        {
            production = 0;
            consumption = 0;
            ProductionStatistics stats = data?.statistics?.production;
            // No statistics or no item means no reading; both outputs stay 0.
            if (stats == null || plan.itemId <= 0)
            {
                return false;
            }
            int level = RateLevel(plan);
            int productionSlot = ProductionLastMinute + level;
            int consumptionSlot = ConsumptionLastMinute + level;
            FactoryProductionStat[] pool = stats.factoryStatPool;
            CollectFactories(data, plan.astroFilter, factoryScratch);
            foreach (int factory in factoryScratch)
            {
                // Indices outside the pool or pointing at an empty slot are skipped.
                if (factory < 0 || factory >= pool.Length || pool[factory] == null)
                {
                    continue;
                }
                FactoryProductionStat stat = pool[factory];
                // An index of 0 or less means this factory has no entry for the item, so it adds
                // nothing.
                int productIndex = stat.productIndices[plan.itemId];
                if (productIndex <= 0)
                {
                    continue;
                }
                ProductStat product = stat.productPool[productIndex];
                production += product.total[productionSlot];
                consumption += product.total[consumptionSlot];
            }
            // Totals cover the whole window, e.g. 500 produced at level 1 (10 minutes) gives 50
            // per minute. With no matching factory both rates are 0 and the method still returns
            // true.
            production /= LevelMinutes[level];
            consumption /= LevelMinutes[level];
            return true;
        }

        // The chart's theoretical maximum output, as the game computes it.
        public static double ReadMaxProduction(AstroItemProductionStatPlan plan)
        {
            // Only the first output is used; the second is discarded.
            plan.GetItemsCyclicRefSpeed(out float real, out float _);
            return real;
        }

        // Detailed storage counts by item: the amount itself, in units.
        public static bool TryReadStock(AstroStorageStatPlan plan, out double stock)
        {
            stock = 0;
            // Without detailed counts on the plan there is nothing to sum, so the read fails.
            if (plan.itemId <= 0 || plan.detailedStorageCounts == null)
            {
                return false;
            }
            long[] counts = plan.GetDetailedStorageCount();
            // Summed as a long, then stored in a double, which holds totals up to 2^53 exactly.
            long sum = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                sum += counts[i];
            }
            stock = sum;
            return true;
        }

        // Same filter rules GetStatFactories uses: -1 cluster, 0 local planet, a multiple of 100 a
        // star, anything else a single planet.
        public static void CollectFactories(GameData data, int astroFilter, List<int> into)
        {
            into.Clear();
            // -1 adds every factory index from 0 to factoryCount - 1.
            if (astroFilter == -1)
            {
                for (int i = 0; i < data.factoryCount; i++)
                {
                    into.Add(i);
                }
                return;
            }
            // 0 adds the local planet's factory only while one exists.
            if (astroFilter == 0)
            {
                if (data.localPlanet?.factory != null)
                {
                    into.Add(data.localPlanet.factoryIndex);
                }
                return;
            }
            // A multiple of 100 names a star: 300 selects star 3 and adds each of its planets that
            // has a factory; an unknown star adds nothing.
            if (astroFilter % 100 == 0)
            {
                StarData star = data.galaxy.StarById(astroFilter / 100);
                if (star == null)
                {
                    return;
                }
                for (int i = 0; i < star.planetCount; i++)
                {
                    if (star.planets[i].factory != null)
                    {
                        into.Add(star.planets[i].factoryIndex);
                    }
                }
                return;
            }
            // Any other value is a planet id, e.g. 301, added only if that planet has a factory.
            PlanetData planet = data.galaxy.PlanetById(astroFilter);
            if (planet?.factory != null)
            {
                into.Add(planet.factoryIndex);
            }
        }

        // The cluster chart always includes the player; a star chart while the player is in that
        // star system; a planet chart only while the player is on that planet and not sailing.
        public static bool ChartIncludesPlayer(GameData data, int astroFilter)
        {
            if (astroFilter == -1)
            {
                return true;
            }
            if (astroFilter == 0)
            {
                return data.localPlanet != null && !data.mainPlayer.sailing;
            }
            if (astroFilter % 100 == 0)
            {
                StarData star = data.galaxy.StarById(astroFilter / 100);
                // An unknown star counts as including the player.
                return star == null || data.localStar == star;
            }
            return data.localPlanet != null && data.localPlanet.astroId == astroFilter && !data.mainPlayer.sailing;
        }

        public static string ItemName(int itemId)
        {
            // An id of 0 or below, or one not in the item table, yields a label such as "item 42".
            ItemProto item = itemId > 0 ? LDB.items.Select(itemId) : null;
            return item == null ? "item " + itemId : item.name;
        }

        public static string AreaName(GameData data, int astroFilter)
        {
            if (astroFilter == -1)
            {
                return L.T("Cluster", "星区");
            }
            if (astroFilter == 0)
            {
                return L.T("Local planet", "当前星球");
            }
            if (astroFilter % 100 == 0)
            {
                // Falls back to "Star 3" for filter 300 when the star is not found; planets
                // likewise fall back to "Planet" plus the id.
                return data.galaxy.StarById(astroFilter / 100)?.displayName ?? "Star " + (astroFilter / 100);
            }
            return data.galaxy.PlanetById(astroFilter)?.displayName ?? "Planet " + astroFilter;
        }
    }
}
