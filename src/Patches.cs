/*
 * The Harmony patches Plugin.Awake applies. Patches adds "Add alarm..." to a dashboard chart's
 * menu and makes the game's input and top bar make room for our windows and banner; EscapeClose
 * lets Escape close our windows first; OptionsToggle adds our sound settings to the game's
 * Settings > Audio tab.
 */
using HarmonyLib;
using UnityEngine;

namespace DashboardAlarms
{
    [HarmonyPatch]
    internal static class Patches
    {
        // Only charts whose value an alarm can read get the entry.
        [HarmonyPostfix, HarmonyPatch(typeof(UIChartMenu), nameof(UIChartMenu.Open))]
        private static void AddAlarmEntry(UIChartMenu __instance, StatPlan plan)
        {
            if (plan != null && StatReader.IsSupported(plan))
            {
                __instance.Add(L.T("Add alarm...", "添加警报..."), () => AlarmWindow.OpenEditor(plan));
            }
        }

        // The game's mouse input stands back over our windows and banner, its key shortcuts while
        // one of our text fields has the keyboard.
        [HarmonyPostfix, HarmonyPatch(typeof(VFInput), nameof(VFInput.Update))]
        private static void StandBack()
        {
            if (AlarmWindow.MouseOverUs) { VFInput.onGUI = true; }
            if (AlarmWindow.Typing) { VFInput.inputing = true; }
        }

        // The game's top bar moves below the banner.
        [HarmonyPostfix, HarmonyPatch(typeof(UIGame), nameof(UIGame.LayoutTopBar))]
        private static void BelowBanner(UIGame __instance)
        {
            __instance.topBarY += AlarmWindow.BannerBottomPixels;
        }
    }

    [HarmonyPatch(typeof(UIGame), nameof(UIGame.OnEscape))]
    internal static class EscapeClose
    {
        // Our editor closes first, as its Close button does, then our list; either way the game
        // does not see this press.
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (AlarmWindow.EditorOpen) { AlarmWindow.CloseEditor(true); return false; }
            if (AlarmWindow.ListOpen) { AlarmWindow.ToggleList(); return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(UIOptionWindow), nameof(UIOptionWindow.OpenAudioTab))]
    internal static class OptionsToggle
    {
        [HarmonyPostfix]
        private static void Postfix(UIOptionWindow __instance)
        {
            __instance.Add(L.T("Dashboard alarm volume", "仪表盘警报音量"), false, Plugin.AlarmVolumePercent, 0f, 100f,
                v => Plugin.SetSoundOptions(Plugin.PlayWithSoundOff, Mathf.RoundToInt(v)));
            __instance.Add(L.T("Play dashboard alarms with sound off", "音效关闭时仍播放仪表盘警报"), true, Plugin.PlayWithSoundOff ? 1f : 0f, 0f, 1f,
                v => Plugin.SetSoundOptions(v != 0f, Plugin.AlarmVolumePercent));
        }
    }
}
