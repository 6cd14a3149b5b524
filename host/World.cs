using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DashboardAlarms.Host
{
    // A small game world: star 1 with planets 101 and 102, each with a factory holding one storage
    // box and one station, a powered assembler, and dashboard charts for iron ingots (1101).
    public static class World
    {
        /// <summary>
        /// The one item that every box, station, recipe, chart and rate entry in this world uses.
        /// </summary>
        public const int Iron = 1101;
        public static Plugin Plugin;
        public static AstroStorageStatPlan StockChart;
        public static AstroItemProductionStatPlan RateChart;
        /// <summary>
        /// The UI root is created by the first Build and kept by later ones, so UI state such as
        /// the option controls survives a "new".
        /// </summary>
        public static UIGame UI => UIRoot.instance.uiGame;

        /// <summary>
        /// Each call replaces GameMain.data with a fresh world. boxIron goes to planet 101's
        /// storage box and stationIron to its station, while planet 102 gets 100 in its box and
        /// none in its station. The two charts go into a new pool, whose cursor starts at 1, so
        /// they get ids 1 and 2.
        /// </summary>
        public static void Build(long boxIron = 500, int stationIron = 300)
        {
            var data = new GameData();
            var star = new StarData { id = 1, displayName = "Sun" };
            star.planets = new[] { Planet(data, star, 101, 0, boxIron, stationIron), Planet(data, star, 102, 1, 100, 0) };
            data.galaxy.stars = new[] { star };
            data.factoryCount = 2;
            data.factories = new[] { star.planets[0].factory, star.planets[1].factory };
            data.localPlanet = star.planets[0];
            data.localStar = star;
            // There is one stat pool per factory index, and UpdateStats picks the pool by the
            // factory part of each Rates key.
            data.statistics.production.factoryStatPool = new[] { new FactoryProductionStat(), new FactoryProductionStat() };
            StockChart = data.statistics.charts.statPlans.Add(new AstroStorageStatPlan { itemId = Iron, astroFilter = -1, displayName = "Iron stock" });
            RateChart = data.statistics.charts.statPlans.Add(new AstroItemProductionStatPlan { itemId = Iron, astroFilter = -1, displayName = "Iron rate" });
            GameMain.data = data;
            GameMain.isRunning = true;
            GameMain.gameTick = 0;
            // The item and sound entries are added only when missing, because LDB is static and
            // outlives a rebuild. Without the check, every Build would add another copy of each
            // name in the first column of Sounds.Options.
            if (LDB.items.Select(Iron) == null) LDB.items.dataArray.Add(new ItemProto { ID = Iron, name = "Iron ingot" });
            for (int i = 0; i < Sounds.Options.GetLength(0); i++)
                if (LDB.audios[Sounds.Options[i, 0]] == null) LDB.audios.dataArray.Add(new AudioProto { name = Sounds.Options[i, 0] });
            // Rates restart with factory 0 making 120 and using 90 iron a minute. Factory 1 has no
            // entry, so nothing is written to its statistics.
            Rates.Clear();
            Rates[(0, Iron)] = (120, 90);
            if (UIRoot.instance == null)
            {
                var go = new GameObject("UI Root", typeof(RectTransform), typeof(Canvas));
                UIRoot.instance = go.AddComponent<UIRoot>();
                UIRoot.instance.uiGame = go.AddComponent<UIGame>();
            }
        }

        /// <summary>
        /// Index 0 of every pool stays empty and every cursor is 2, matching the loops from 1 to
        /// cursor - 1 in the stat plans, so the box, station, assembler and consumer each have id
        /// 1. The assembler's pcId points to consumer 1 on network 1, so it counts as powered. With
        /// speed 1, timeSpend 60 and one product, it recounts as 3600 * 1 / 60 * 1 = 60 iron a
        /// minute, and the rate chart covers both planets for a total of 120.
        /// </summary>
        private static PlanetData Planet(GameData data, StarData star, int id, int index, long boxIron, int stationIron)
        {
            var p = new PlanetData { id = id, displayName = "Planet " + id, star = star, factoryIndex = index };
            var f = new PlanetFactory { index = index, planet = p };
            var box = new StorageComponent(2) { id = 1 };
            box.grids[0] = new StorageComponent.GRID { itemId = Iron, count = (int)boxIron };
            f.factoryStorage.storagePool = new[] { null, box };
            f.factoryStorage.storageCursor = 2;
            f.transport.stationPool = new[] { null, new StationComponent { id = 1, storage = new[] { new StationStore { itemId = Iron, count = stationIron } } } };
            f.transport.stationCursor = 2;
            var recipe = new RecipeExecuteData { products = new[] { Iron }, productCounts = new[] { 1 }, timeSpend = 60 };
            f.factorySystem.assemblerPool = new[] { default(AssemblerComponent), new AssemblerComponent { id = 1, recipeId = 1, pcId = 1, recipeExecuteData = recipe, speed = 1, served = new int[0], produced = new int[1] } };
            f.factorySystem.assemblerCursor = 2;
            f.powerSystem.consumerPool = new[] { default(PowerConsumerComponent), new PowerConsumerComponent { id = 1, networkId = 1 } };
            p.factory = f;
            return p;
        }

        // Loads the plug-in as the loader does, with a fresh config file.
        public static Plugin Load(bool freshConfig = true)
        {
            // With freshConfig, each load gets its own empty folder under the temporary path, so
            // no earlier .cfg values carry over. Program passes false and keeps the relative
            // folder it set.
            if (freshConfig) BaseUnityPlugin.ConfigFolder = Path.Combine(Path.GetTempPath(), "dashboard-alarms-tests", Guid.NewGuid().ToString("N"));
            // The table is emptied and the save add-on is registered under its GUID before
            // loading, so that Chainloader.Load's check for a hard dependency on that GUID is met.
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos["crecheng.DSPModSave"] = new PluginInfo();
            // The alarms and the alarm window are reset before the new plug-in's Awake runs.
            AlarmManager.Clear();
            AlarmWindow.Reset();
            return Plugin = Chainloader.Load<Plugin>(new GameObject("BepInEx"));
        }

        // One frame as Unity runs it: the game tick, then Update, then OnGUI.
        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                GameMain.gameTick++;
                UpdateStats();
                // Only plans that asked during an earlier frame are recounted here, because a
                // request made in this frame's Update or OnGUI comes after this call. A chart's
                // value therefore shows one frame after it was requested.
                GameMain.data.statistics.production.extraInfoCalculator.GameTick(GameMain.data);
                // The flags are reset to "not typing, mouse not over UI" on every frame, and the
                // StandBack postfix may then set them.
                VFInput.Update(false, false);
                // The top bar goes to 0, then the BelowBanner postfix adds the banner's height.
                UI.LayoutTopBar();
                Chainloader.Message(Plugin, "Update");
                GUIRecorder.RunFrame(() => Chainloader.Message(Plugin, "OnGUI"));
                Input.EndFrame();
            }
        }

        // Per-minute production and consumption of an item in a factory, which the statistics
        // keep as totals over each of their windows (1 minute to 100 hours).
        public static readonly Dictionary<(int factory, int item), (double made, double used)> Rates = new Dictionary<(int, int), (double, double)>();
        private static readonly double[] WindowMinutes = { 1, 10, 60, 600, 6000 };

        /// <summary>
        /// The totals are overwritten, not added to: each window holds the per-minute rate times
        /// its length in minutes. For example, made 120 gives slot 1 = 120, slot 2 = 1200 and so on
        /// up to slot 5 = 720000, and used 90 gives slots 8 to 12 = 90 up to 540000. The long cast
        /// cuts off fractions.
        /// </summary>
        private static void UpdateStats()
        {
            foreach (var kv in Rates)
            {
                ProductStat p = GameMain.data.statistics.production.factoryStatPool[kv.Key.factory].Product(kv.Key.item);
                for (int l = 0; l < 5; l++)
                {
                    p.total[1 + l] = (long)(kv.Value.made * WindowMinutes[l]);
                    p.total[8 + l] = (long)(kv.Value.used * WindowMinutes[l]);
                }
            }
        }

        public static PlanetData Planet(int id) => GameMain.data.galaxy.PlanetById(id);

        // A player editing the .cfg: the file changes, and the loader reads it again.
        public static void EditConfig(string section, string key, string value)
        {
            // Only an existing "key =" line inside the named section is rewritten, so a key that
            // is not yet in the file adds nothing. Reload then pushes the changed values into the
            // bound entries, which raises SettingChanged for each value that differs.
            string path = Plugin.Config.ConfigFilePath, head = "";
            var lines = new List<string>(File.ReadAllLines(path));
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith("[")) head = lines[i].Trim('[', ']');
                else if (head == section && lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(path, lines);
            Plugin.Config.Reload();
        }

        /// <summary>
        /// This assumes 60 frames a second and cuts toward zero, so 0.5 s is 30 frames and 0.01 s
        /// is none.
        /// </summary>
        public static void Seconds(float s) => Frame((int)(s * 60));

        public static bool Click(string text)
        {
            GUIRecorder.QueueClick(text);
            Frame();
            return GUIRecorder.Hit;
        }

        /// <summary>
        /// This matches by substring, so "Iron" is also found inside "Iron stock".
        /// </summary>
        public static bool Shows(string text) => GUIRecorder.Drawn.Exists(d => d.text != null && d.text.Contains(text));
    }
}
