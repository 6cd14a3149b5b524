/*
 * The stand-in host: builds a small game world, loads the plug-in through the BepInEx stand-in,
 * runs frames as Unity does, plays DSPModSave's part, and reads one command a line from standard
 * input (or from a file named on the command line). After each command it prints what the frame
 * drew, what was logged and what sound played. "help" lists the commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DashboardAlarms.Host
{
    public static class Program
    {
        private const string Help = "commands: frames N | seconds S | key ctrl+shift+a | key escape | click TEXT [N] | type N TEXT | "
            + "mouse down|drag|up|double X Y | menu stock|rate | choose TEXT | audio | set LABEL VALUE | stock PLANET COUNT | "
            + "rate PLANET MADE USED | lang en|zh | save FILE | load FILE | new | config SECTION KEY VALUE | verify | quit";
        /// <summary>
        /// Messages gathered during one command, such as sounds, errors and notices. Flush prints
        /// them after the frame's drawing and then clears them, so each command shows only its own.
        /// </summary>
        private static readonly List<string> output = new List<string>();

        public static int Main(string[] args)
        {
            // The handler is hooked before the world and plug-in exist, so any sound from the
            // first Awake or frame on is recorded.
            AudioSource.Played += (clip, volume) => output.Add(string.Format(CultureInfo.InvariantCulture, "sound: {0} at volume {1:0.###}", clip.name, volume));
            // This is set before World.Load, which is given freshConfig false, so the plug-in
            // keeps its .cfg in this relative folder instead of a new temporary one.
            BepInEx.BaseUnityPlugin.ConfigFolder = Path.Combine("BepInEx", "config");
            World.Build();
            World.Load(freshConfig: false);
            // One frame runs before the first command, so the opening printout shows the first
            // OnGUI.
            World.Frame();
            Flush(false);
            // With a file argument the commands come from that file; otherwise standard input is
            // read until it ends.
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped with no echo and no printout.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                // The first word picks the command and everything after the first space is passed
                // whole. Any exception becomes an "error:" line instead of ending the run, and the
                // output is still flushed.
                try { Run(line.Split(new[] { ' ' }, 2)[0], line.Contains(" ") ? line.Substring(line.IndexOf(' ') + 1) : ""); }
                catch (Exception e) { output.Add("error: " + e.Message); }
                // The audio controls are listed only after "audio" and "set", which are the
                // commands that create or change them.
                Flush(line.StartsWith("audio") || line.StartsWith("set "));
            }
            return 0;
        }

        /// <summary>
        /// Most commands end with World.Frame, so the printout shows a frame that saw the change.
        /// "menu", "audio", "set", "stock", "rate", "save" and "help" run no frame, so their effect
        /// shows from the next frame on.
        /// </summary>
        private static void Run(string cmd, string rest)
        {
            string[] a = rest.Split(' ');
            switch (cmd)
            {
                case "frames": World.Frame(int.Parse(a[0])); break;
                case "seconds": World.Seconds(float.Parse(a[0], CultureInfo.InvariantCulture)); break;
                case "key":
                    // Escape goes through UIGame.OnEscape, which the EscapeClose prefix can
                    // swallow, and the reported menu state shows whether the game saw the press.
                    // Any other text presses Left Control, Left Shift and A together.
                    if (rest == "escape") { World.UI.OnEscape(); output.Add("game menu " + (World.UI.gameMenuOpen ? "open" : "closed")); }
                    else { Input.Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.A); }
                    World.Frame();
                    break;
                case "click":
                    // A trailing number picks which occurrence to click, so "click Save 2" clicks
                    // the second item drawn as "Save". A lone "click 5" clicks the text "5",
                    // because a has only one element.
                    int nth = a.Length > 1 && int.TryParse(a[a.Length - 1], out int n) ? n : 1;
                    // The number is cut from the text only when it is above 1 or exactly "1", so
                    // "click Save 1" and "click Save" click the same item.
                    string text = nth > 1 || (a.Length > 1 && a[a.Length - 1] == "1") ? rest.Substring(0, rest.LastIndexOf(' ')) : rest;
                    GUIRecorder.QueueClick(text, nth);
                    World.Frame();
                    if (!GUIRecorder.Hit) output.Add("nothing drawn is called \"" + text + "\"");
                    break;
                // The first word goes to QueueType as a number and the rest, spaces included, as
                // text. So "type 2 hello world" passes "hello world", and "type 2" passes an empty
                // string.
                case "type": GUIRecorder.QueueType(int.Parse(a[0]), rest.Length > a[0].Length ? rest.Substring(a[0].Length + 1) : ""); World.Frame(); break;
                case "mouse":
                    float x = float.Parse(a[1], CultureInfo.InvariantCulture), y = float.Parse(a[2], CultureInfo.InvariantCulture);
                    // "double" is a MouseDown with a click count of 2, and any word other than
                    // down, double or drag becomes MouseUp.
                    GUIRecorder.QueueMouse(a[0] == "down" || a[0] == "double" ? EventType.MouseDown : a[0] == "drag" ? EventType.MouseDrag : EventType.MouseUp, x, y, a[0] == "double" ? 2 : 1);
                    World.Frame();
                    break;
                case "menu":
                    // Any argument other than "stock" opens the rate chart. The entries include
                    // any the plug-in's Open postfix added.
                    World.UI.chartMenu.Open(rest == "stock" ? (StatPlan)World.StockChart : World.RateChart);
                    output.Add("chart menu: " + string.Join(" | ", World.UI.chartMenu.entries));
                    break;
                case "choose": if (!World.UI.chartMenu.Choose(rest)) output.Add("no menu entry \"" + rest + "\""); World.Frame(); break;
                case "audio": World.UI.optionWindow.OpenAudioTab(); break;
                case "set":
                    string label = rest.Substring(0, rest.LastIndexOf(' '));
                    // The label is everything before the last space, so it may contain spaces, as
                    // in "set Dashboard alarm volume 40". A label that is not in the list makes
                    // Find return null, and the resulting exception is reported by Main.
                    World.UI.optionWindow.audioControls.Find(c => c.label == label).Set(float.Parse(a[a.Length - 1], CultureInfo.InvariantCulture));
                    break;
                // This sets the first grid of storage box 1, which Build filled with iron ingots.
                case "stock": World.Planet(int.Parse(a[0])).factory.factoryStorage.storagePool[1].grids[0].count = int.Parse(a[1]); break;
                // The rates are per minute and keyed by the planet's factory index; UpdateStats
                // writes them into the statistics on every later frame.
                case "rate": World.Rates[(World.Planet(int.Parse(a[0])).factoryIndex, World.Iron)] = (double.Parse(a[1], CultureInfo.InvariantCulture), double.Parse(a[2], CultureInfo.InvariantCulture)); break;
                // "zh" selects 2052 (Chinese), and any other argument selects 1033 (English).
                case "lang": Localization.CurrentLanguageLCID = rest == "zh" ? 2052 : 1033; World.Frame(); break;
                case "save": using (var w = new BinaryWriter(File.Create(rest))) World.Plugin.Export(w); output.Add("saved to " + rest); break;
                case "load": using (var r = new BinaryReader(File.OpenRead(rest))) World.Plugin.Import(r); World.Frame(); break;
                // The world is rebuilt with its default stocks and the plug-in is told another
                // save was loaded, while the plug-in and its config stay loaded.
                case "new": World.Build(); World.Plugin.IntoOtherSave(); World.Frame(); break;
                // The value is all the text after the section and key, so "config S K a b" writes
                // "a b".
                case "config": World.EditConfig(a[0], a[1], rest.Substring(a[0].Length + a[1].Length + 2)); World.Frame(); break;
                case "help": output.Add(Help); break;
                default: output.Add("unknown command; " + Help); break;
            }
        }

        /// <summary>
        /// Prints the last frame's drawn items, indented two spaces per depth and skipping textures
        /// and boxes without text. It then prints the audio controls when asked, the top bar and
        /// input flags, and the gathered messages.
        /// </summary>
        private static void Flush(bool audioTab)
        {
            foreach (GUIItem d in GUIRecorder.Drawn)
            {
                if (d.kind == "texture" || (d.kind == "box" && string.IsNullOrEmpty(d.text))) continue;
                string state = d.enabled ? "" : " (disabled)";
                Console.WriteLine(new string(' ', 2 * d.depth) + d.kind + ": " + d.text + state);
            }
            if (audioTab)
                foreach (UIOptionControl c in World.UI.optionWindow.audioControls)
                    Console.WriteLine("settings > audio: " + c.label + " = " + c.value.ToString(CultureInfo.InvariantCulture));
            // These are the values left by the last frame's VFInput.Update and LayoutTopBar after
            // the plug-in's postfixes ran.
            Console.WriteLine(string.Format("game: top bar at {0} px, mouse over UI {1}, typing {2}", World.UI.topBarY, VFInput.onGUI, VFInput.inputing));
            foreach (string o in output) Console.WriteLine(o);
            output.Clear();
        }
    }
}
