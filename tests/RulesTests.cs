/*
 * Checks the rules the alarm jobs rest on. Some tests run whole worlds: rate and stock reading,
 * the area filter, holds, snooze expiry, drop-from-average, old save data, config clamping, stock
 * verification logging, the Chinese texts, and input blocking. Others call one piece directly,
 * such as TryParse, L.Parse and RollingAverage. The Alarm helper makes alarms with no hold, so
 * their state depends only on the value read at each check.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using DashboardAlarms.Host;
using UnityEngine;
using Xunit;

namespace DashboardAlarms.Tests
{
    // More jobs, then the rules they rest on.
    public class RulesTests
    {
        private static AlarmDefinition Alarm(StatPlan plan, AlarmMetric metric, AlarmTrigger trigger, double threshold)
        {
            AlarmDefinition a = AlarmManager.CreateFor(plan);
            a.metric = metric;
            a.trigger = trigger;
            a.threshold = threshold;
            a.holdSeconds = 0;
            return a;
        }

        [Fact]
        public void Rates_ReadPerMinuteFromTheStatistics_AndMaxFromMachines()
        {
            World.Build();
            World.Load();
            AlarmDefinition made = Alarm(World.RateChart, AlarmMetric.Production, AlarmTrigger.Above, 100);
            AlarmDefinition net = Alarm(World.RateChart, AlarmMetric.Net, AlarmTrigger.Below, 0);
            AlarmDefinition max = Alarm(World.RateChart, AlarmMetric.MaxProduction, AlarmTrigger.Below, 0);
            World.RateChart.timeLevel = 1;   // 10-minute window, still per minute
            World.Seconds(5);
            // 120 is above 100, so the production alarm is raised.
            Assert.Equal(120, made.lastValue, 3);
            // 30 is not below 0, so the Below alarm on the net rate stays Normal.
            Assert.Equal(30, net.lastValue, 3);
            Assert.Equal(120, max.lastValue, 3);   // two powered assemblers making 60 a minute each
            Assert.Equal(AlarmState.Alarming, made.state);
            Assert.Equal(AlarmState.Normal, net.state);
        }

        [Fact]
        public void AreaFilter_PicksPlanetsStarsAndTheLocalPlanet()
        {
            World.Build();
            var into = new List<int>();
            // The same list is filled three times, and each result holds only that call's
            // factories, so CollectFactories empties the list before it adds to it.
            StatReader.CollectFactories(GameMain.data, 100, into);
            Assert.Equal(new[] { 0, 1 }, into);
            StatReader.CollectFactories(GameMain.data, 102, into);
            Assert.Equal(new[] { 1 }, into);
            StatReader.CollectFactories(GameMain.data, 0, into);
            Assert.Equal(new[] { 0 }, into);
            StockCounter.Reset();
            // Counting is spread over steps, and Step returns true once the count is done, which
            // is why the loop runs until then.
            StockCounter.Begin(new[] { World.Iron }, new[] { 0, 1 });
            while (!StockCounter.Step(GameMain.data)) { }
            Assert.True(StockCounter.TryRead(World.Iron, new List<int> { 1 }, false, out double stock));
            // Counting factory 1 alone gives the 100 iron that the other planet holds.
            Assert.Equal(100, stock);
        }

        [Fact]
        public void Hold_SnoozeExpiry_AndDisabledAlarms()
        {
            World.Build();
            World.Load();
            AlarmDefinition a = Alarm(World.RateChart, AlarmMetric.Production, AlarmTrigger.Above, 100);
            a.holdSeconds = 10;
            AlarmDefinition off = Alarm(World.RateChart, AlarmMetric.Production, AlarmTrigger.Above, 100);
            off.enabled = false;
            World.Seconds(5);
            // After 5 s the 10 s hold has not yet run out.
            Assert.Equal(AlarmState.Pending, a.state);
            World.Seconds(10);
            Assert.Equal(AlarmState.Alarming, a.state);
            // The disabled alarm stays Normal even though its value is over the threshold.
            Assert.Equal(AlarmState.Normal, off.state);
            AlarmManager.Snooze(a, 0.1f);
            Assert.Equal(AlarmState.Snoozed, a.state);
            // A snooze of 0.1 minutes lasts 6 s, so after 10 s the alarm is raised again.
            World.Seconds(10);
            Assert.Equal(AlarmState.Alarming, a.state);
        }

        [Fact]
        public void DropFromAverage_RaisesWhenTheRateFalls()
        {
            World.Build();
            World.Load();
            AlarmDefinition a = Alarm(World.RateChart, AlarmMetric.Production, AlarmTrigger.DropPercent, 0);
            a.dropPercent = 50;
            a.averageMinutes = 1;
            // Forty seconds builds the average at the steady rate, and with no fall the alarm
            // stays Normal.
            World.Seconds(40);
            Assert.Equal(AlarmState.Normal, a.state);
            // The rate entry for factory 0's iron is lowered, and the test expects the fall from
            // the average to pass the 50 percent allowed.
            World.Rates[(0, World.Iron)] = (30, 0);
            World.Seconds(5);
            Assert.Equal(AlarmState.Alarming, a.state);
        }

        [Fact]
        public void Import_KeepsTrailingBytesOfOlderSaves()
        {
            World.Build();
            World.Load();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(2);
            w.Write(0);
            w.Write(new byte[] { 7, 8, 9 });
            ms.Position = 0;
            World.Plugin.Import(new BinaryReader(ms));
            // Import keeps the bytes that are left after the part it reads in Api.LegacyIlsData.
            Assert.Equal(new byte[] { 7, 8, 9 }, Api.LegacyIlsData);
            // Switching to another save clears those kept bytes.
            World.Plugin.IntoOtherSave();
            Assert.Null(Api.LegacyIlsData);
        }

        [Fact]
        public void Config_ClampsAndBannerPosition_FollowEdits()
        {
            World.Build();
            World.Load();
            World.EditConfig("General", "SampleSeconds", "0.1");
            World.EditConfig("UI", "BannerPosition", "0.25, 2");
            // 0.1 is clamped up to 0.5.
            Assert.Equal(0.5f, AlarmManager.SampleSeconds);
            Assert.Equal(0.25f, AlarmWindow.BannerFx);
            // A y of 2 is clamped to 1, while an x of 0.25 is kept as it is.
            Assert.Equal(1f, AlarmWindow.BannerFy);
            World.EditConfig("UI", "BannerPosition", "x,y");
            // Text that does not parse puts the banner back in its default place, NaN.
            Assert.True(float.IsNaN(AlarmWindow.BannerFx));
        }

        [Fact]
        public void VerifyStockCount_LogsOursBesideTheGames()
        {
            World.Build();
            World.Load();
            var log = new List<string>();
            ManualLogSource.Logged += log.Add;
            World.EditConfig("Debug", "VerifyStockCount", "true");
            Alarm(World.StockChart, AlarmMetric.Stock, AlarmTrigger.Below, 0);
            World.Seconds(3);
            ManualLogSource.Logged -= log.Add;
            // The default world also holds 900 iron in all, and the debug line gives this count
            // beside the game's own.
            Assert.Contains(log, l => l.Contains("VerifyStockCount: Iron ingot in Cluster: ours 900, game 900"));
        }

        [Fact]
        public void Chinese_WindowsShowChineseTexts()
        {
            World.Build();
            World.Load();
            // 2052 is the Windows LCID for Simplified Chinese. The finally block sets it back to
            // 1033, English, so the other tests keep finding the English labels.
            Localization.CurrentLanguageLCID = 2052;
            try
            {
                AlarmWindow.ToggleList();
                World.Frame();
                Assert.True(World.Shows("关闭"));
            }
            finally { Localization.CurrentLanguageLCID = 1033; }
        }

        [Fact]
        public void Input_GameStandsBackUnderOurWindows()
        {
            World.Build();
            World.Load();
            AlarmWindow.ToggleList();
            World.Frame();
            GUIItem close = GUIRecorder.Drawn.Find(d => d.text == "Close");
            GUIRecorder.QueueMouse(EventType.MouseDown, close.rect.x + 2, close.rect.y + 2);
            World.Frame();
            // A press inside our window must set the game's onGUI flag, so the game ignores the
            // click.
            Assert.True(VFInput.onGUI);
        }

        [Theory]
        [InlineData("2k", true, 2000)]
        [InlineData("1,000", true, 1000)]
        [InlineData("1.5m", true, 1500000)]
        [InlineData("abc", false, 0)]
        [InlineData("", false, 0)]
        [InlineData("k", false, 0)]
        [InlineData(",", false, 0)]
        public void TryParse_ReadsSuffixesAndCommas(string text, bool ok, double value)
        {
            // k multiplies by a thousand and m by a million, and commas are dropped; an empty text
            // or a lone suffix or comma fails and gives 0.
            Assert.Equal(ok, AlarmWindow.TryParse(text, out double v));
            Assert.Equal(value, v);
        }

        [Fact]
        public void LParse_MapsEnglishToTranslation()
        {
            var into = new Dictionary<string, string>();
            // Lines pair as en and tr. A second tr for the same en is ignored, an empty tr stores
            // nothing, and escaped \n and \t become real characters in both key and value.
            L.Parse("en: Save\ntr: Speichern\ntr: ignored\nen: Empty\ntr: \nen: A\\nB\ntr: C\\tD", into);
            Assert.Equal("Speichern", into["Save"]);
            Assert.False(into.ContainsKey("Empty"));
            Assert.Equal("C\tD", into["A\nB"]);
        }

        [Fact]
        public void RollingAverage_DropsSamplesPastTheWindow()
        {
            var r = new RollingAverage();
            r.Add(0, 10, 100);
            r.Add(50, 20, 100);
            // With a window of 100, at time 200 the samples from 0 and 50 are more than 100 back
            // and are dropped, which leaves one sample with a mean of 60.
            r.Add(200, 60, 100);
            Assert.Equal(1, r.Count);
            Assert.Equal(60, r.Mean);
        }
    }
}
