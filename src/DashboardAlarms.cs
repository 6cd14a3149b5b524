/*
 * Watches the game's dashboard charts through alarms and shows them in an on-screen banner and
 * windows. Awake binds the settings, copies them into static fields of AlarmManager, AlarmWindow
 * and this class through ApplyConfig, and reruns ApplyConfig whenever any setting changes. Each
 * frame, Update handles the list hotkey, ticks the alarms and syncs input blocking to the open
 * windows, while OnGUI draws them. DSPModSave calls Export, Import and IntoOtherSave to keep
 * alarms inside the player's save. RouteOptimizerLink looks up the other add-on's public toggle
 * method by reflection, once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;

namespace DashboardAlarms
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("DSPGAME.exe")]
    public class Plugin : BaseUnityPlugin, IModCanSave
    {
        public const string Guid = "torrevo.dsp.dashboardalarms";
        public const string Name = "Dashboard Alarms";
        public const string Version = "1.4.1";

        /// <summary>
        /// Assigned in Awake; static helpers elsewhere use Log?. so a call before then logs
        /// nothing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Derived from the live volume rather than the config entry, e.g. an AlarmVolume of 0.5
        /// reads as 50.
        /// </summary>
        internal static int AlarmVolumePercent => Mathf.RoundToInt(AlarmManager.AlarmVolume * 100f);
        internal static float UiScale = 1f;
        internal static bool PlayWithSoundOff = true;

        // Appended to the Chinese text to mark it as machine generated.
        private const string ZhNote = "\n（中文由 AI 语言模型生成，作者不懂中文。）";

        /// <summary>
        /// Updates the live static state first, then mirrors it into the config entries when the
        /// plugin instance exists. An entry is written only when it differs, because a written
        /// value raises the config file's SettingChanged, which reruns ApplyConfig. The percent is
        /// clamped before both uses, so 150 becomes 100 and volume 1.0.
        /// </summary>
        internal static void SetSoundOptions(bool playWithSoundOff, int volumePercent)
        {
            volumePercent = Mathf.Clamp(volumePercent, 0, 100);
            PlayWithSoundOff = playWithSoundOff;
            AlarmManager.AlarmVolume = volumePercent / 100f;
            // Before Awake there are no config entries to write, so only the live values change.
            if (instance == null)
            {
                return;
            }
            if (instance.playWithSoundOff.Value != playWithSoundOff)
            {
                instance.playWithSoundOff.Value = playWithSoundOff;
            }
            if (instance.alarmVolumePercent.Value != volumePercent)
            {
                instance.alarmVolumePercent.Value = volumePercent;
            }
        }

        // Settings
        private ConfigEntry<float> sampleSeconds;
        private ConfigEntry<float> stockRefreshSeconds;
        private ConfigEntry<int> alarmVolumePercent;
        private ConfigEntry<bool> playWithSoundOff;
        private ConfigEntry<float> uiScale;
        private ConfigEntry<string> bannerPosition;
        /// <summary>
        /// Set in Awake so the static SetSoundOptions and SaveBannerPosition can reach the config
        /// entries.
        /// </summary>
        private static Plugin instance;
        private ConfigEntry<KeyboardShortcut> listHotkey;
        private ConfigEntry<bool> verifyStockCount;
        private ConfigEntry<bool> verifyMax;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            instance = this;
            sampleSeconds = Config.Bind("General", "SampleSeconds", 2f,
                "How often (seconds) every alarm checks its chart's value.\n每个警报检查其图表数值的间隔（秒）。" + ZhNote);
            stockRefreshSeconds = Config.Bind("General", "StockRefreshSeconds", 30f,
                "How often (seconds) stock alarms recount storage (spread over frames, a fixed small time per frame) and max-production alarms ask the game to recount machines (one planet per tick, costly on big saves). Minimum 5.\n库存警报重新统计仓储（分摊到多帧，每帧只用固定的少量时间）以及最大产能警报请求游戏重新统计设备（每帧一个星球，在大型存档上开销较大）的间隔（秒）。最小 5。" + ZhNote);
            alarmVolumePercent = Config.Bind("Sound", "AlarmVolumePercent", 50,
                new ConfigDescription("Alarm sound volume in percent. Also the \"Dashboard alarm volume\" slider in the game's Settings > Audio tab.\n警报音量（百分比）。也可在游戏 设置 > 音频 中的“仪表盘警报音量”滑块调整。" + ZhNote,
                    new AcceptableValueRange<int>(0, 100)));
            playWithSoundOff = Config.Bind("Sound", "PlayWithSoundOff", true,
                "true: alarms play at AlarmVolumePercent even when the game's master or sound effects volume is turned down or off. false: alarms follow the game's Game Master x Sound Effects volume (silent when effects are off). Also shown as a checkbox in the game's Settings > Audio tab.\ntrue：即使游戏主音量或音效音量调低或关闭，警报仍按 AlarmVolumePercent 播放。false：警报跟随游戏 主音量 x 音效音量（音效关闭时静音）。也显示为游戏 设置 > 音频 中的复选框。" + ZhNote);
            uiScale = Config.Bind("UI", "Scale", 1f,
                "Scale of the alarm windows and banner.\n警报窗口和横幅的缩放比例。" + ZhNote);
            bannerPosition = Config.Bind("UI", "BannerPosition", "",
                "Where the alarm banner sits: its centre across and its top down the screen, as fractions (0 to 1). Set by dragging the banner in game; double-click the banner to put it back. Empty: top centre.\n警报横幅的位置：其水平中心与顶部在屏幕上的比例（0 到 1）。在游戏中拖动横幅即可设置；双击横幅可恢复默认。留空：屏幕顶部居中。" + ZhNote);
            listHotkey = Config.Bind("UI", "AlarmListHotkey",
                new KeyboardShortcut(KeyCode.A, KeyCode.LeftControl, KeyCode.LeftShift),
                "Opens/closes the list of all dashboard alarms.\n打开/关闭所有仪表盘警报的列表。" + ZhNote);
            verifyStockCount = Config.Bind("Debug", "VerifyStockCount", false,
                "Test aid: after each stock count, also run the game's own recount for the same charts and write both numbers to the BepInEx log. Costs the game's recount (stutter on big saves); leave off.\n测试用：每次库存统计后，同时运行游戏自身的重新统计并将两个数值写入 BepInEx 日志。会产生游戏重新统计的开销；请保持关闭。" + ZhNote);
            // Runs once after the bindings so the statics hold the saved values, then again on
            // every later setting change.
            ApplyConfig();
            Config.SettingChanged += (_, __) => ApplyConfig();

            // The Harmony id is the plugin Guid, which is what UnpatchSelf in OnDestroy removes.
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(EscapeClose));
            harmony.PatchAll(typeof(OptionsToggle));
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }

        private void ApplyConfig()
        {
            // Floors keep checks from running too often: a SampleSeconds of 0.1 becomes 0.5, a
            // StockRefreshSeconds of 2 becomes 5.
            AlarmManager.SampleSeconds = Mathf.Max(0.5f, sampleSeconds.Value);
            AlarmManager.StockRefreshSeconds = Mathf.Max(5f, stockRefreshSeconds.Value);
            verifyMax = Config.Bind("Debug", "VerifyMax", false,
                "Test aid: after each own max-production count, also run the game's own recount for the same charts and write both numbers to the BepInEx log. Costs the game's recount (stutter on big saves); leave off.\n测试用：每次最大产量统计后，同时运行游戏自身的重新统计并将两个数值写入 BepInEx 日志。会产生游戏重新统计的开销；请保持关闭。" + ZhNote);
            AlarmManager.VerifyMax = verifyMax.Value;
            AlarmManager.VerifyStockCount = verifyStockCount.Value;
            AlarmManager.AlarmVolume = Mathf.Clamp(alarmVolumePercent.Value, 0, 100) / 100f;
            PlayWithSoundOff = playWithSoundOff.Value;
            // A configured scale of 5 is used as 3, and 0.2 as 0.5.
            UiScale = Mathf.Clamp(uiScale.Value, 0.5f, 3f);
            // NaN marks "no saved position"; only a text with exactly two parseable numbers
            // replaces it.
            AlarmWindow.BannerFx = AlarmWindow.BannerFy = float.NaN;
            // Parsed with the invariant culture so the decimal point is always a dot whatever the
            // system locale; "0.5, 0.1" gives 0.5 and 0.1, and "1.2,0" is clamped to 1 and 0.
            string[] parts = (bannerPosition.Value ?? "").Split(',');
            if (parts.Length == 2
                && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float bfx)
                && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float bfy))
            {
                AlarmWindow.BannerFx = Mathf.Clamp01(bfx);
                AlarmWindow.BannerFy = Mathf.Clamp01(bfy);
            }
        }

        /// <summary>
        /// Stores a dragged banner position immediately, then persists it to the config as "x,y"
        /// with up to four decimals, or as empty text when either value is NaN. Writing the entry
        /// fires SettingChanged, so ApplyConfig reparses it and the live value becomes the rounded
        /// one, e.g. 0.123456 becomes 0.1235.
        /// </summary>
        internal static void SaveBannerPosition(float fx, float fy)
        {
            AlarmWindow.BannerFx = fx;
            AlarmWindow.BannerFy = fy;
            string text = float.IsNaN(fx) || float.IsNaN(fy) ? "" :
                string.Format(CultureInfo.InvariantCulture, "{0:0.####},{1:0.####}", fx, fy);
            if (instance != null && instance.bannerPosition.Value != text)
            {
                instance.bannerPosition.Value = text;
            }
        }

        private void Update()
        {
            try
            {
                // The hotkey only toggles the list while the game is running and VFInput.inputing
                // is false.
                if (listHotkey.Value.IsDown() && GameMain.isRunning && !VFInput.inputing)
                {
                    AlarmWindow.ToggleList();
                }
                // The alarms are ticked before the input blocker is synced, so the blocker uses
                // the rectangles of the windows as they stand after this frame's toggle.
                AlarmManager.Tick();
                InputBlocker.Sync(AlarmWindow.ActiveRects(), UiScale);
            }
            catch (Exception e)
            {
                // Any exception skips the rest of this frame's steps and is logged; the next frame
                // tries again.
                Log.LogError("Alarm tick failed: " + e);
            }
        }

        private void OnGUI()
        {
            try
            {
                AlarmWindow.Draw();
            }
            catch (Exception e)
            {
                // Drawing errors are logged instead of propagating out of OnGUI.
                Log.LogError("Alarm UI failed: " + e);
            }
        }

        // DSP Mod Save persistence.
        public void Export(BinaryWriter w)
        {
            // Writes the alarm state through AlarmManager; Import reads it back in the same
            // format.
            AlarmManager.Export(w);
        }

        public void Import(BinaryReader r)
        {
            // The windows are reset before the alarms are replaced.
            AlarmWindow.Reset();
            AlarmManager.Import(r);
        }

        public void IntoOtherSave()
        {
            // Clears windows, alarms and the legacy ILS data so nothing from the previously loaded
            // game carries over.
            AlarmWindow.Reset();
            AlarmManager.Clear();
            Api.LegacyIlsData = null;
        }
    }

    // Optional bridge to the Route Optimizer mod: toggles its window through its public Api class,
    // looked up by reflection once.
    internal static class RouteOptimizerLink
    {
        private const string Guid = "torrevo.dsp.routeoptimizer";
        /// <summary>
        /// Set on the first lookup whether or not it succeeded, so the lookup never runs twice.
        /// </summary>
        private static bool looked;
        private static MethodInfo toggle;

        /// <summary>
        /// Reading Present performs the lookup if it has not happened yet.
        /// </summary>
        public static bool Present { get { Find(); return toggle != null; } }

        public static void ToggleWindow()
        {
            Find();
            // Static and parameterless, so no target and no arguments; after a failed call the
            // method is dropped, so Present turns false and later calls do nothing.
            try { toggle?.Invoke(null, null); }
            catch (Exception e) { Plugin.Log?.LogWarning("Route Optimizer link: " + e.Message); toggle = null; }
        }

        private static void Find()
        {
            if (looked) { return; }
            looked = true;
            try
            {
                // The other add-on must be loaded by the chainloader with a live instance; a
                // missing type makes the ?. chain leave toggle null.
                if (Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) && info.Instance != null)
                {
                    toggle = info.Instance.GetType().Assembly.GetType("RouteOptimizer.Api")
                        ?.GetMethod("ToggleWindow", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Route Optimizer link: " + e.Message); }
        }
    }
}
