/*
 * Drives the plug-in through the World host the way a player would: it builds a fresh world, loads
 * the plug-in, then opens menus, clicks labelled buttons, advances frames and seconds, and checks
 * alarm states, the log, the config file and what was drawn. Every test starts with World.Build
 * and World.Load, so no test relies on state from another. The tests read and write static members
 * such as AlarmManager.Alarms, Input keys, GUIRecorder.Drawn and the Logged and Played events,
 * which is why the assembly disables parallel test runs. AddStockAlarm and TwoRaisedAlarms set up
 * the alarms that most tests then act on.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using DashboardAlarms.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DashboardAlarms.Tests
{
    // One test a job, through the plug-in as the host joins it.
    public class JobTests
    {
        /// <summary>
        /// Goes through the chart menu and editor as a player would, except that it writes
        /// threshold and hold straight into the definition the editor holds instead of typing them.
        /// The 2 s hold is what the timings in the callers rest on: Pending after 2 s, Alarming
        /// after 6 s.
        /// </summary>
        private static AlarmDefinition AddStockAlarm(double threshold)
        {
            World.UI.chartMenu.Open(World.StockChart);
            Assert.True(World.UI.chartMenu.Choose("Add alarm..."));
            // The editor is only drawn on a frame, so the Create button can only be found after
            // this.
            World.Frame();
            Assert.True(World.Shows("Create"));
            // Finding the definition by the chart's id gives the one the open editor is working
            // on.
            AlarmDefinition a = AlarmManager.Find(World.StockChart.id);
            a.threshold = threshold;
            a.holdSeconds = 2;
            Assert.True(World.Click("Create"));
            return a;
        }

        // Two rate alarms on one chart, both raised, with a snooze of six seconds.
        private static AlarmDefinition[] TwoRaisedAlarms()
        {
            World.Build();
            World.Load();
            var two = new AlarmDefinition[2];
            for (int i = 0; i < 2; i++)
            {
                // CreateFor adds the alarm without the editor. The rate chart reads 120 a minute,
                // which is above the threshold of 100, and with no hold both alarms go straight to
                // Alarming on their first check.
                two[i] = AlarmManager.CreateFor(World.RateChart);
                two[i].trigger = AlarmTrigger.Above;
                two[i].threshold = 100;
                two[i].holdSeconds = 0;
                two[i].snoozeMinutes = 0.1f;
            }
            // Five seconds lets the sampler, which runs every 2 s by default, check at least
            // twice.
            World.Seconds(5);
            Assert.All(two, a => Assert.Equal(AlarmState.Alarming, a.state));
            return two;
        }

        [Fact]
        public void Load_BindsSettingsAndAppliesPatches()
        {
            var log = new List<string>();
            // The subscription covers only Build and Load, and it is removed before the asserts
            // run, so later tests do not keep adding lines to this list.
            ManualLogSource.Logged += log.Add;
            World.Build();
            World.Load();
            ManualLogSource.Logged -= log.Add;
            Assert.Contains(log, l => l.Contains("Dashboard Alarms 1.4.1 loaded"));
            // 2 s is the default the plug-in binds for the sampling interval.
            Assert.Equal(2f, AlarmManager.SampleSeconds);
            // The menu entry is only there if the patches were applied.
            World.UI.chartMenu.Open(World.RateChart);
            Assert.Contains("Add alarm...", World.UI.chartMenu.entries);
        }

        [Fact]
        public void AddAlarm_FromChartMenu_CreateKeepsCancelDrops()
        {
            World.Build();
            World.Load();
            World.UI.chartMenu.Open(World.RateChart);
            World.UI.chartMenu.Choose("Add alarm...");
            World.Frame();
            // Cancel must drop the draft, so the list is empty before the real alarm is added.
            Assert.True(World.Click("Cancel"));
            Assert.Empty(AlarmManager.Alarms);
            AlarmDefinition a = AddStockAlarm(1000);
            // Create keeps the same instance the editor worked on, and it keeps no second copy.
            Assert.Same(a, Assert.Single(AlarmManager.Alarms));
            Assert.Equal(AlarmMetric.Stock, a.metric);
            Assert.False(a.isDraft);
        }

        [Fact]
        public void Checking_StockBelowThreshold_RaisesAfterHoldAndClears()
        {
            World.Build(boxIron: 500, stationIron: 300);
            World.Load();
            AlarmDefinition a = AddStockAlarm(1000);   // 500 + 300 + 100 on the other planet
            // After 2 s the stock has been read, but the 2 s hold has not yet run out, so the
            // alarm is only Pending.
            World.Seconds(2);
            Assert.Equal(900, a.lastValue);
            Assert.Equal(AlarmState.Pending, a.state);
            // By 6 s in all the hold has passed and the banner with its Snooze button is drawn.
            World.Seconds(4);
            Assert.Equal(AlarmState.Alarming, a.state);
            Assert.True(World.Shows("Snooze"));
            // Raising the first slot of factory 0's first storage to 5000 lifts the total well
            // over 1000, and the test then allows 35 s for the alarm to return to Normal.
            GameMain.data.factories[0].factoryStorage.storagePool[1].grids[0].count = 5000;
            World.Seconds(35);
            Assert.Equal(AlarmState.Normal, a.state);
        }

        [Fact]
        public void SaveAndLoad_AlarmsComeBackAndNewGameHasNone()
        {
            World.Build();
            World.Load();
            AddStockAlarm(1234);
            var ms = new MemoryStream();
            World.Plugin.Export(new BinaryWriter(ms));
            // Switching to another save has to clear the alarms, so the Import that follows is all
            // that can bring the one alarm back.
            World.Plugin.IntoOtherSave();
            Assert.Empty(AlarmManager.Alarms);
            // Export left the stream at its end, so it is rewound before Import reads it.
            ms.Position = 0;
            World.Plugin.Import(new BinaryReader(ms));
            Assert.Equal(1234, Assert.Single(AlarmManager.Alarms).threshold);
        }

        [Fact]
        public void Escape_ClosesEditorBeforeTheGame()
        {
            World.Build();
            World.Load();
            World.UI.chartMenu.Open(World.StockChart);
            World.UI.chartMenu.Choose("Add alarm...");
            // The first Escape is taken by the open editor: the editor closes, its unsaved alarm
            // is dropped, and the game menu stays shut.
            World.UI.OnEscape();
            Assert.False(AlarmWindow.EditorOpen);
            Assert.Empty(AlarmManager.Alarms);
            Assert.False(World.UI.gameMenuOpen);
            // Only once no window of ours is open does Escape reach the game.
            World.UI.OnEscape();
            Assert.True(World.UI.gameMenuOpen);
        }

        [Fact]
        public void AudioTab_SliderAndCheckboxFollowTheConfig()
        {
            World.Build();
            World.Load();
            World.UI.optionWindow.OpenAudioTab();
            UIOptionControl slider = World.UI.optionWindow.audioControls.Find(c => c.label == "Dashboard alarm volume");
            // The default volume is 50 percent, which becomes 0.5 in AlarmManager.AlarmVolume.
            Assert.Equal(50, slider.value);
            slider.Set(80);
            Assert.Equal(0.8f, AlarmManager.AlarmVolume, 3);
            // The slider change is written to the config file at once, not only when the game
            // closes.
            Assert.Contains("AlarmVolumePercent = 80", File.ReadAllText(World.Plugin.Config.ConfigFilePath));
        }
        [Fact]
        public void Banner_DragMovesAndSavesPlace_DoubleClickPutsItBack()
        {
            World.Build();
            World.Load();
            AddStockAlarm(1000);
            World.Seconds(6);
            // After 6 s the stock alarm is raised, so the banner's title is among the items drawn.
            GUIItem title = GUIRecorder.Drawn.Find(d => d.text == "1 dashboard alarm");
            // The press lands 2 px inside the title, so the drag picks up the banner.
            float x = title.rect.x + 2, y = title.rect.y + 2;
            GUIRecorder.QueueMouse(EventType.MouseDown, x, y);
            World.Frame();
            GUIRecorder.QueueMouse(EventType.MouseDrag, x + 300, y + 400);
            World.Frame();
            GUIRecorder.QueueMouse(EventType.MouseUp, x + 300, y + 400);
            World.Frame();
            // NaN stands for the default place, so any number here means a moved banner.
            Assert.False(float.IsNaN(AlarmWindow.BannerFx));
            // The place is saved as a fraction, which is why the saved value begins with "0.".
            Assert.Contains("BannerPosition = 0.", File.ReadAllText(World.Plugin.Config.ConfigFilePath));
            title = GUIRecorder.Drawn.Find(d => d.text == "1 dashboard alarm");
            // The trailing 2 is the double click named by the test, and it puts the banner back in
            // its default place.
            GUIRecorder.QueueMouse(EventType.MouseDown, title.rect.x + 2, title.rect.y + 2, 2);
            World.Frame();
            Assert.True(float.IsNaN(AlarmWindow.BannerFx));
        }

        [Fact]
        public void Sounds_RaisedAlarmPlaysAndRepeats()
        {
            var played = new List<float>();
            System.Action<AudioClip, float> onPlay = (clip, volume) => played.Add(volume);
            AudioSource.Played += onPlay;
            try
            {
                World.Build();
                World.Load();
                AddStockAlarm(1000).repeatSoundSeconds = 5;
                World.Seconds(6);
                Assert.Single(played);
                // 0.5 is the default volume of 50 percent.
                Assert.Equal(0.5f, played[0], 3);
                World.Seconds(6);
                // With a repeat of 5 s, the sound plays a second time within the next 6 s, and
                // only that once.
                Assert.Equal(2, played.Count);
            }
            finally { AudioSource.Played -= onPlay; }
        }

        [Fact]
        public void Edit_DoneKeeps_AndAGoneChartSaysSo()
        {
            World.Build();
            World.Load();
            AlarmDefinition a = AddStockAlarm(1000);
            World.UI.chartMenu.Open(World.StockChart);
            // Choosing "Add alarm..." on a chart that already has one opens that alarm for
            // editing, and the editor shows Done where it showed Create.
            World.UI.chartMenu.Choose("Add alarm...");
            World.Frame();
            Assert.True(World.Click("Done"));
            Assert.Same(a, Assert.Single(AlarmManager.Alarms));
            World.UI.chartMenu.Open(World.StockChart);
            World.UI.chartMenu.Choose("Add alarm...");
            // The editor is left open while the chart is removed through the menu.
            World.UI.chartMenu.Open(World.StockChart);
            World.UI.chartMenu.Choose("Remove chart");
            World.Frame();
            Assert.True(World.Shows("This chart no longer exists."));
        }

        [Fact]
        public void List_HotkeyOpens_RowsSnoozeUnsnoozeAndDelete()
        {
            AlarmDefinition[] two = TwoRaisedAlarms();
            // Ctrl+Shift+A is pressed for this frame only and is meant to open the list window.
            Input.Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.A);
            World.Frame();
            Assert.True(AlarmWindow.ListOpen);
            // Each raised alarm gets one row whose text starts with its state in brackets.
            Assert.Equal(2, GUIRecorder.Drawn.FindAll(d => d.text != null && d.text.StartsWith("[Alarming] ")).Count);
            // Click acts on the first matching button, so it is always the first row that changes,
            // here two[0].
            Assert.True(World.Click("Snooze"));
            Assert.Equal(AlarmState.Snoozed, two[0].state);
            Assert.True(World.Shows("[Snoozed] "));
            Assert.True(World.Click("Unsnooze"));
            // Once unsnoozed, the alarm is Alarming again by the next check, because its value is
            // still above the threshold.
            World.Seconds(3);
            Assert.Equal(AlarmState.Alarming, two[0].state);
            Assert.True(World.Click("Delete"));
            Assert.Same(two[1], Assert.Single(AlarmManager.Alarms));
            Assert.True(World.Click("Close"));
            Assert.False(AlarmWindow.ListOpen);
        }

        [Fact]
        public void Banner_SnoozeAll_ThenRemoveAsksKeepOrDelete()
        {
            AlarmDefinition[] two = TwoRaisedAlarms();
            // "Snooze all" is a banner button; it snoozes both alarms at once, and the banner is
            // gone on the next frame.
            Assert.True(World.Click("Snooze all"));
            Assert.All(two, a => Assert.Equal(AlarmState.Snoozed, a.state));
            World.Frame();
            Assert.False(World.Shows("dashboard alarm"));
            // Nine seconds is past the six-second snooze, so the banner comes back with the plural
            // title for two alarms.
            World.Seconds(9);
            Assert.True(World.Shows("2 dashboard alarms"));
            Assert.True(World.Click("Remove..."));
            World.Frame();
            // Keep closes the question and deletes nothing.
            Assert.True(World.Click("Keep"));
            Assert.Equal(2, AlarmManager.Alarms.Count);
            Assert.True(World.Click("Remove..."));
            World.Frame();
            // Delete alarm removes only the first alarm, so two[1] is left.
            Assert.True(World.Click("Delete alarm"));
            Assert.Same(two[1], Assert.Single(AlarmManager.Alarms));
        }
    }
}
