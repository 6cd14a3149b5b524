/*
 * Draws the alarm interface with Unity IMGUI: a banner of raised and snoozed alarms, an editor
 * window for one alarm, and a list window of all alarms. Draw is the per-frame entry point. It
 * returns early unless the game UI is visible, swaps in the game skin and a scaling matrix, then
 * DrawAll draws the banner and any open windows, restoring skin and matrix afterwards. Static
 * fields hold the shared state: the alarm being edited, the raw text of its numeric fields, window
 * positions, and the banner height measured during one repaint and used to size the next frame's
 * box. All rects are in unscaled coordinates, so mouse positions are divided by Scale before
 * testing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DashboardAlarms
{
    // Everything the player sees: the banner of raised alarms, the alarm editor window and the
    // list window. All of it is drawn with IMGUI and scaled by the configured UI scale.
    public static class AlarmWindow
    {
        /// <summary>
        /// IMGUI keys a window's state by its id, so the editor and the list each need their own
        /// distinct id.
        /// </summary>
        const int EditorWindowId = 228958624;
        const int ListWindowId = 228958625;

        /// <summary>
        /// The alarm shown in the editor, or null while the editor is closed; EditorOpen and
        /// DrawAll both read this as the open flag.
        /// </summary>
        static AlarmDefinition editing;
        /// <summary>
        /// True only when OpenEditor created the alarm itself, so that cancelling can remove the
        /// unfinished draft.
        /// </summary>
        static bool editingIsNew;
        static bool listOpen;
        static Vector2 listScroll;
        /// <summary>
        /// Last banner box in unscaled coordinates; DrawBanner sets it to Rect.zero whenever
        /// nothing is shown.
        /// </summary>
        static Rect bannerRect;
        /// <summary>
        /// Content height measured on the last repaint. Zero means not yet measured, and the banner
        /// then falls back to its own estimate.
        /// </summary>
        static float bannerContentH;

        /// <summary>
        /// A position of 0,0 means never placed, and OpenEditor centres the window the first time
        /// it opens.
        /// </summary>
        static Rect editorRect = new Rect(0, 0, 440, 470);
        /// <summary>
        /// Raw text of each editor field, kept apart from the alarm's numbers so half-typed or
        /// unparsable text stays in the field while the alarm keeps its last valid value.
        /// </summary>
        static string thresholdText = "";
        static string dropText = "";
        static string averageText = "";
        static string holdText = "";
        static string repeatText = "";
        static string snoozeText = "";

        static Rect listRect = new Rect(0, 0, 620, 360);
        /// <summary>
        /// Reused on every ActiveRects call and cleared each time, so a caller must not hold on to
        /// it across calls.
        /// </summary>
        static readonly List<Rect> activeRects = new List<Rect>();
        /// <summary>
        /// Cache of non-wrapping copies of each style, used by WrappedHeight for its measurements.
        /// </summary>
        static readonly Dictionary<GUIStyle, GUIStyle> singleLine = new Dictionary<GUIStyle, GUIStyle>();
        /// <summary>
        /// Parallel to RateMetricLabels: entry i of one labels entry i of the other, and Choice
        /// returns an index into both.
        /// </summary>
        static readonly AlarmMetric[] RateMetrics = { AlarmMetric.Production, AlarmMetric.Consumption, AlarmMetric.Net, AlarmMetric.MaxProduction, AlarmMetric.UsePercent };
        static readonly string[] RateMetricLabels = { "Production/min", "Consumption/min", "Net/min", "Max production/min", "Use % of max" };

        const string EditLabel = "Edit";
        const string SnoozeAllLabel = "Snooze all";

        public static bool EditorOpen { get { return editing != null; } }

        public static bool MouseOverUs
        {
            get
            {
                // Input.mousePosition counts y from the bottom while IMGUI counts from the top, so
                // y is flipped. Dividing by the scale brings it into the window rects' space: at
                // scale 2, a GUI point (400, 300) becomes (200, 150).
                Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                float uiScale = Scale;
                mouse /= uiScale;
                if (editing != null && editorRect.Contains(mouse))
                {
                    return true;
                }
                if (listOpen && listRect.Contains(mouse))
                {
                    return true;
                }
                // The banner counts only while something is shown, which matches when DrawBanner
                // gives it a real size.
                return AlarmManager.ShownCount > 0 && bannerRect.Contains(mouse);
            }
        }

        /// <summary>
        /// Returns the rects of whatever is currently drawn, in unscaled coordinates. The list is
        /// empty while the game UI is hidden; the visibility test is the same one Draw uses.
        /// </summary>
        public static List<Rect> ActiveRects()
        {
            activeRects.Clear();
            bool visibleUi = GameMain.data != null && GameMain.isRunning
                             && UIRoot.instance != null && UIRoot.instance.uiGame.active;
            if (!visibleUi)
            {
                return activeRects;
            }
            if (editing != null) { activeRects.Add(editorRect); }
            if (listOpen) { activeRects.Add(listRect); }
            // A zero width means the banner has not been drawn yet, so it has no real rect to
            // report.
            if (AlarmManager.ShownCount > 0 && bannerRect.width > 0) { activeRects.Add(bannerRect); }
            return activeRects;
        }

        public static bool Typing
        {
            // True when one of these windows is open and some IMGUI control has keyboard focus;
            // keyboardControl 0 means no control has focus.
            get { return (editing != null || listOpen) && GUIUtility.keyboardControl != 0; }
        }

        // All windows are scaled by the configured UI scale, never below half size.
        static float Scale { get { return Mathf.Max(0.5f, Plugin.UiScale); } }

        public static void OpenEditor(StatPlan plan)
        {
            // Reopens an existing alarm for this chart's id. Otherwise it creates one, marks it as
            // a new draft and, for charts that support rates, defaults it to Production.
            AlarmDefinition existing = AlarmManager.Find(plan.id);
            if (existing != null)
            {
                editing = existing;
                editingIsNew = false;
            }
            else
            {
                editing = AlarmManager.CreateFor(plan);
                editing.isDraft = true;
                editingIsNew = true;
                if (StatReader.SupportsRate(plan))
                {
                    editing.metric = AlarmMetric.Production;
                }
            }
            // The invariant "0.###" format fills the fields in the form TryParse reads back: 2.5
            // becomes "2.5" and 1.23456 becomes "1.235".
            thresholdText = editing.threshold.ToString("0.###", CultureInfo.InvariantCulture);
            dropText = editing.dropPercent.ToString("0.###", CultureInfo.InvariantCulture);
            averageText = editing.averageMinutes.ToString("0.###", CultureInfo.InvariantCulture);
            holdText = editing.holdSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            repeatText = editing.repeatSoundSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            snoozeText = editing.snoozeMinutes.ToString("0.###", CultureInfo.InvariantCulture);
            // Centres the window only on first use; after that the dragged position is kept.
            // Example: a 1920x1080 screen at scale 1.5 is 1280x720 logical, giving x =
            // (1280-440)/2 = 420 and y = (720-470)/3 ≈ 83.
            if (editorRect.x <= 0 && editorRect.y <= 0)
            {
                editorRect.x = (Screen.width / Scale - editorRect.width) / 2f;
                editorRect.y = (Screen.height / Scale - editorRect.height) / 3f;
            }
            // Drops keyboard focus so a text field focused before does not keep showing its edit
            // in progress over the newly loaded text.
            GUIUtility.keyboardControl = 0;
        }

        public static void CloseEditor(bool discardNew)
        {
            // Only a draft created by this editor session is removed. Edits to an existing alarm
            // are applied live, so closing never undoes them.
            if (editing != null && editingIsNew && discardNew)
            {
                AlarmManager.Remove(editing);
            }
            editing = null;
            editingIsNew = false;
            GUIUtility.keyboardControl = 0;
        }

        public static void ToggleList()
        {
            listOpen = !listOpen;
            // Centres the list on its first opening, using the same rule as the editor.
            if (listOpen && listRect.x <= 0 && listRect.y <= 0)
            {
                listRect.x = (Screen.width / Scale - listRect.width) / 2f;
                listRect.y = (Screen.height / Scale - listRect.height) / 3f;
            }
        }

        public static void Reset()
        {
            // Closes both windows by clearing their flags; window positions are left as they are.
            editing = null;
            editingIsNew = false;
            listOpen = false;
        }

        public static void Draw()
        {
            bool visibleUi = GameMain.data != null && GameMain.isRunning
                             && UIRoot.instance != null && UIRoot.instance.uiGame.active;
            if (!visibleUi)
            {
                return;
            }
            GUISkin original = GUI.skin;
            GUI.skin = GameSkin.Skin;
            EnsureStyles();
            Matrix4x4 originalMatrix = GUI.matrix;
            float uiScale = Scale;
            // Everything after this is laid out in logical units and multiplied by uiScale when
            // drawn.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1f));
            // The finally block restores the global matrix and skin even if drawing throws, so
            // other IMGUI code is not left scaled or reskinned.
            try
            {
                DrawAll();
            }
            finally
            {
                GUI.matrix = originalMatrix;
                GUI.skin = original;
            }
        }

        static void DrawAll()
        {
            // The banner is drawn first, so the windows draw on top of it.
            DrawBanner();
            if (editing != null)
            {
                // Checked every frame because alarms can be deleted from the banner or the list
                // while the editor is open.
                if (!AlarmManager.Alarms.Contains(editing))
                {
                    editing = null; // removed elsewhere; close rather than strand a dead editor
                }
                else
                {
                    // GUILayout.Window returns the dragged rect, which is stored back so the
                    // window keeps its new position.
                    editorRect = GUILayout.Window(EditorWindowId, editorRect, DrawEditor, "Dashboard alarm");
                }
            }
            if (listOpen)
            {
                listRect = GUILayout.Window(ListWindowId, listRect, DrawList, "Dashboard alarms");
            }
        }

        // Banner colours: steady while everything is snoozed, pulsing while any alarm is raised.
        static GUIStyle bannerStyle, wrapLabel, bannerLineStyle, bannerSnoozedStyle, bannerTitleStyle;

        /// <summary>
        /// Builds the styles once, from the game skin that Draw has just made current. bannerStyle
        /// serves as the built flag because all five styles are set together.
        /// </summary>
        static void EnsureStyles()
        {
            if (bannerStyle != null)
            {
                return;
            }
            bannerStyle = new GUIStyle(GUI.skin.box);
            bannerStyle.fontSize = 15;
            bannerStyle.fontStyle = FontStyle.Bold;
            bannerStyle.alignment = TextAnchor.MiddleLeft;
            bannerStyle.wordWrap = true;
            bannerStyle.normal.textColor = Color.white;
            wrapLabel = new GUIStyle(GUI.skin.label);
            wrapLabel.wordWrap = true;
            bannerLineStyle = new GUIStyle(GUI.skin.label);
            bannerLineStyle.wordWrap = true;
            bannerLineStyle.fontSize = 14;
            bannerLineStyle.normal.textColor = Color.white;
            bannerTitleStyle = new GUIStyle(bannerLineStyle);
            bannerTitleStyle.fontSize = 15;
            bannerTitleStyle.fontStyle = FontStyle.Bold;
            bannerSnoozedStyle = new GUIStyle(bannerLineStyle);
            bannerSnoozedStyle.fontStyle = FontStyle.Italic;
            bannerSnoozedStyle.normal.textColor = new Color(1f, 1f, 1f, 0.6f);
        }

        const string RemoveAsk = "Remove...";
        const string RemoveYes = "Delete alarm";
        const string RemoveNo = "Keep";
        /// <summary>
        /// The alarm whose banner row is showing the delete confirmation. Only one row can ask at a
        /// time.
        /// </summary>
        static AlarmDefinition confirmRemove;

        static void DrawBanner()
        {
            // Works in two phases: it first estimates the box height from the rows it will show,
            // then lays those rows out inside an area over the box.
            int shown = AlarmManager.ShownCount;
            if (shown == 0)
            {
                bannerRect = Rect.zero;
                bannerContentH = 0f;
                return;
            }
            int raised = AlarmManager.RaisedCount;
            // Any shown alarm that is not raised is counted as snoozed in the title.
            int held = shown - raised;
            // The width is capped at 760 and otherwise leaves 20 units each side, so a 700-wide
            // logical screen gives 660. inner removes 8 units of padding on each side.
            float width = Mathf.Min(760f, Screen.width / Scale - 40f);
            float inner = width - 16f;

            GUIStyle button = GUI.skin.button;

            // Raised alarms first, then snoozed ones.
            int drawn = Math.Min(shown, 5);
            // Pass 0 collects Alarming alarms and pass 1 Snoozed ones, each in list order,
            // stopping at five rows. With 3 raised and 4 snoozed, the rows are the 3 raised plus
            // the first 2 snoozed, and the footer reads "...and 2 more".
            List<KeyValuePair<AlarmDefinition, string>> lines = new List<KeyValuePair<AlarmDefinition, string>>();
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (AlarmDefinition a in AlarmManager.Alarms)
                {
                    bool wanted = pass == 0 ? a.state == AlarmState.Alarming : a.state == AlarmState.Snoozed;
                    if (wanted && lines.Count < drawn)
                    {
                        string prefix = a.state == AlarmState.Snoozed
                            ? "(snoozed, " + FormatDuration(AlarmManager.SnoozeSecondsLeft(a)) + " left)  "
                            : "";
                        lines.Add(new KeyValuePair<AlarmDefinition, string>(a,
                            prefix + AlarmManager.Describe(a) + "  -  now " + AlarmManager.FormatValue(a, a.lastValue)));
                    }
                }
            }

            // A row asking to confirm a removal is taller than a plain one.
            float bodyH = 0f;
            bool confirming = false;
            // A confirmation row is the wrapped question, a gap, a button height and another gap.
            // A normal row is the taller of a button and its label wrapped to the width left after
            // the buttons, plus the 6-unit spacing.
            foreach (KeyValuePair<AlarmDefinition, string> line in lines)
            {
                if (line.Key == confirmRemove)
                {
                    confirming = true;
                    bodyH += WrappedHeight(bannerLineStyle, RemoveQuestion(line.Key),
                                 inner - bannerLineStyle.margin.horizontal)
                             + 6f
                             + button.CalcHeight(new GUIContent(RemoveYes), 80f)
                             + 6f;
                }
                else
                {
                    float rowW = inner - RowButtonsWidth(button, line.Key) - 6f;
                    bodyH += Mathf.Max(
                            button.CalcHeight(new GUIContent("x"), 80f),
                            WrappedHeight(LineStyle(line.Key), line.Value, rowW))
                             + 6f;
                }
            }
            // If the row being confirmed is no longer among the drawn rows, the request is dropped
            // so it does not come back later.
            if (!confirming)
            {
                confirmRemove = null;
            }
            // The header is one button height plus its gap. extraH reserves one line for the
            // "more" note, but only when some alarms are not drawn.
            float headerH = button.CalcHeight(new GUIContent("List"), 60f) + 6f;
            float extraH = shown > drawn
                ? bannerLineStyle.CalcHeight(new GUIContent("x"), inner)
                : 0f;
            float contentH = headerH + bodyH + extraH;
            // Once a repaint has measured the real content, that height wins over the estimate. 8
            // units pad the top and the bottom.
            float boxH = 8f + (bannerContentH > 0 ? bannerContentH : contentH) + 8f;

            bannerRect = new Rect((Screen.width / Scale - width) / 2f, 70f, width, boxH);
            // |sin(4t)| runs from 0 to 1 and back about every 0.79 s and drives the pulse of the
            // background and stripe colours. With nothing raised it stays 0 and fixed, dimmer
            // colours are used.
            float pulse = raised > 0 ? Mathf.Abs(Mathf.Sin(Time.realtimeSinceStartup * 4f)) : 0f;
            Color saved = GUI.backgroundColor;
            Color savedColor = GUI.color;
            GUI.backgroundColor = raised > 0
                ? Color.Lerp(new Color(0.24f, 0.05f, 0.07f, 0.95f), new Color(0.48f, 0.07f, 0.08f, 0.97f), pulse)
                : new Color(0.16f, 0.09f, 0.11f, 0.93f);
            GUI.Box(bannerRect, "", bannerStyle);
            GUI.backgroundColor = saved;
            GUI.color = raised > 0
                ? Color.Lerp(new Color(1f, 0.25f, 0.20f, 0.8f), new Color(1f, 0.45f, 0.35f, 1f), pulse)
                : new Color(0.75f, 0.35f, 0.35f, 0.7f);
            // A 4-unit stripe down the left edge, tinted by GUI.color; both colours are restored
            // straight after drawing it.
            GUI.DrawTexture(new Rect(bannerRect.x, bannerRect.y, 4f, bannerRect.height), Texture2D.whiteTexture);
            GUI.color = savedColor;

            // The area is made taller than the box so content that grows past the estimate is not
            // clipped before the next measurement resizes the box.
            GUILayout.BeginArea(new Rect(bannerRect.x + 8f, bannerRect.y + 8f, inner,
                Mathf.Max(boxH, contentH + 16f) + 400));
            GUILayout.BeginHorizontal();
            // Example titles: "1 dashboard alarm", "3 dashboard alarms (2 snoozed)", or "Dashboard
            // alarms" when nothing is raised.
            string title = raised > 0
                ? string.Format("{0} dashboard alarm{1}", raised, raised == 1 ? "" : "s")
                : "Dashboard alarms";
            if (held > 0)
            {
                title += string.Format(" ({0} snoozed)", held);
            }
            GUILayout.Label(title, bannerTitleStyle, GUILayout.ExpandWidth(true));
            // The && short-circuits, so the Snooze all button is drawn only when at least two
            // alarms are raised.
            if (raised >= 2 && GUILayout.Button(SnoozeAllLabel, GUILayout.Width(ButtonWidth(button, SnoozeAllLabel))))
            {
                AlarmManager.SnoozeAllRaised();
            }
            if (GUILayout.Button("List", GUILayout.Width(ButtonWidth(button, "List"))))
            {
                ToggleList();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            foreach (KeyValuePair<AlarmDefinition, string> line in lines)
            {
                AlarmDefinition a = line.Key;
                if (a == confirmRemove)
                {
                    float w = inner - bannerLineStyle.margin.horizontal;
                    GUILayout.Label(RemoveQuestion(a), bannerLineStyle, GUILayout.Width(w), GUILayout.Height(
                        WrappedHeight(bannerLineStyle, RemoveQuestion(a), w)));
                    GUILayout.Space(6f);
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button(RemoveYes, GUILayout.Width(ButtonWidth(button, RemoveYes))))
                    {
                        // The loop runs over the local lines list, so removing the alarm from
                        // AlarmManager here does not disturb the iteration. The editor closes
                        // without discarding because the alarm is already gone.
                        AlarmManager.Remove(a);
                        if (editing == a) { CloseEditor(false); }
                        confirmRemove = null;
                    }
                    GUILayout.Space(6f);
                    if (GUILayout.Button(RemoveNo, GUILayout.Width(ButtonWidth(button, RemoveNo))))
                    {
                        confirmRemove = null;
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Space(6f);
                    continue;
                }
                string action = RowAction(a);
                // Uses the same width formula as the measuring pass, so the drawn heights match
                // the estimate.
                float labelW = inner - RowButtonsWidth(button, a) - 6f;
                GUILayout.BeginHorizontal();
                GUILayout.Label(line.Value, LineStyle(a), GUILayout.Width(labelW), GUILayout.Height(
                    WrappedHeight(LineStyle(a), line.Value, labelW)));
                GUILayout.Space(6f);
                // One button toggles: a snoozed row unsnoozes, and any other row snoozes for the
                // alarm's own snooze length.
                if (GUILayout.Button(action, GUILayout.Width(ButtonWidth(button, action))))
                {
                    if (a.state == AlarmState.Snoozed)
                    {
                        AlarmManager.Unsnooze(a);
                    }
                    else
                    {
                        AlarmManager.Snooze(a, a.snoozeMinutes);
                    }
                }
                GUILayout.Space(6f);
                if (GUILayout.Button(EditLabel, GUILayout.Width(ButtonWidth(button, EditLabel))))
                {
                    // If the chart no longer resolves, Edit does nothing.
                    StatPlan plan = AlarmManager.ResolvePlan(GameMain.data, a);
                    if (plan != null)
                    {
                        OpenEditor(plan);
                    }
                }
                GUILayout.Space(6f);
                if (GUILayout.Button(RemoveAsk, GUILayout.Width(ButtonWidth(button, RemoveAsk))))
                {
                    confirmRemove = a;
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
            }
            if (shown > drawn)
            {
                GUILayout.Label(string.Format("...and {0} more (List shows all)", shown - drawn), bannerLineStyle);
            }
            // Measured last so the next frame resizes the box to exactly what was shown.
            GUILayout.Label(GUIContent.none, GUIStyle.none, GUILayout.Height(1f));
            if (Event.current.type == EventType.Repaint)
            {
                bannerContentH = GUILayoutUtility.GetLastRect().yMax;
            }
            GUILayout.EndArea();
        }

        static void Note(string text, GUIStyle style)
        {
            // Available width inside the editor window: its width minus the window padding and the
            // style's margins. Passing an explicit height stops GUILayout from clipping wrapped
            // text.
            float w = editorRect.width - GUI.skin.window.padding.horizontal - style.margin.horizontal;
            GUILayout.Label(text, style, GUILayout.Height(WrappedHeight(style, text, w)));
        }

        // Height of word-wrapped text, measured word by word so scaled fonts never clip.
        static float WrappedHeight(GUIStyle style, string text, float width)
        {
            // Simulates greedy word wrapping using widths from a non-wrapping copy of the style.
            // Example: usable width 100, a space of 4 and words of width 60, 30 and 50 give 60,
            // then 94, then 148 > 100, so the text wraps to 2 lines.
            GUIStyle single;
            if (!singleLine.TryGetValue(style, out single))
            {
                single = new GUIStyle(style) { wordWrap = false };
                singleLine[style] = single;
            }
            float pad = style.padding.horizontal;
            // Never below 20, so a tiny or negative width still lets the loop measure words.
            float usable = Mathf.Max(20f, width - pad);
            float lineH = single.CalcSize(new GUIContent("Ag")).y - style.padding.vertical;
            // The width of a space is taken as the difference between "a a" and "aa", which leaves
            // the style's padding out.
            float spaceW = single.CalcSize(new GUIContent("a a")).x - single.CalcSize(new GUIContent("aa")).x;
            int lines = 1;
            float lineW = 0f;
            foreach (string word in (text ?? "").Split(' '))
            {
                if (word.Length == 0)
                {
                    continue;
                }
                // CalcSize includes the horizontal padding, so it is taken off each word and
                // counted once through usable.
                float wordW = single.CalcSize(new GUIContent(word)).x - pad;
                if (lineW > 0f && lineW + spaceW + wordW > usable)
                {
                    lines++;
                    lineW = wordW;
                }
                else
                {
                    lineW += (lineW > 0f ? spaceW : 0f) + wordW;
                }
            }
            // Adds 15% per line, plus padding and 2 units, and never returns less than Unity's own
            // CalcHeight for the same text.
            float fromSingle = lineH * lines * 1.15f + style.padding.vertical + 2f;
            return Mathf.Max(style.CalcHeight(new GUIContent(text), width), fromSingle);
        }

        static string RemoveQuestion(AlarmDefinition a)
        {
            return "Delete this alarm? It stops watching " + AlarmManager.Describe(a)
                 + " and won't sound again. The chart stays on your dashboard. To be warned again later, add a new alarm from the chart's menu.";
        }

        static float RowButtonsWidth(GUIStyle button, AlarmDefinition a)
        {
            string action = RowAction(a);
            // Must match the buttons DrawBanner puts in a row: the action button, Edit and Remove.
            // The 18 covers the three 6-unit spaces between them, and 4 is extra slack.
            return ButtonWidth(button, action) + ButtonWidth(button, EditLabel) + ButtonWidth(button, RemoveAsk)
                 + 3 * button.margin.horizontal + bannerLineStyle.margin.horizontal
                 + 18f + 4f;
        }

        static string RowAction(AlarmDefinition a)
        {
            return a.state == AlarmState.Snoozed ? "Unsnooze" : SnoozeLabel(a);
        }

        static GUIStyle LineStyle(AlarmDefinition a)
        {
            return a.state == AlarmState.Snoozed ? bannerSnoozedStyle : bannerLineStyle;
        }

        static string FormatDuration(float seconds)
        {
            // Rounds up, so 59.2 s shows as "1:00", 45 shows as "45s" and 125 shows as "2:05".
            int s = Mathf.CeilToInt(seconds);
            return s < 60 ? string.Format("{0}s", s) : string.Format("{0}:{1:00}", s / 60, s % 60);
        }

        static string SnoozeLabel(AlarmDefinition a)
        {
            // Uses the current culture, so 2.5 minutes appears as "Snooze 2.5 min" with the local
            // decimal separator.
            return string.Format("Snooze {0:0.#} min", a.snoozeMinutes);
        }

        static float ButtonWidth(GUIStyle style, string text)
        {
            // The measured text width plus 12 units of room, shared by every button whose width is
            // set by hand.
            return style.CalcSize(new GUIContent(text)).x + 12f;
        }

        // ---- Editor window ----

        static void DrawEditor(int id)
        {
            // Runs inside GUILayout.Window. DrawAll has already checked that editing is still a
            // live alarm, but its chart may since have disappeared.
            AlarmDefinition a = editing;
            StatPlan plan = AlarmManager.ResolvePlan(GameMain.data, a);
            if (plan == null)
            {
                GUILayout.Label("This chart no longer exists.");
                // Closing here discards the alarm when it is a new draft whose chart vanished.
                if (GUILayout.Button("Close")) { CloseEditor(true); }
                GUI.DragWindow();
                return;
            }
            Note("Chart: " + plan.displayName + "  -  " + StatReader.ItemName(a.itemId)
                 + ", " + StatReader.AreaName(GameMain.data, a.astroFilter), wrapLabel);
            GUILayout.Space(4f);
            a.enabled = GameSkin.Toggle(a.enabled, "Alarm enabled");

            GUILayout.Space(4f);
            GUILayout.Label("Watch", GameSkin.Header);
            AstroItemProductionStatPlan rateCapable = plan as AstroItemProductionStatPlan;
            if (rateCapable != null)
            {
                // If the alarm's metric is not a rate metric, the first option shows as selected.
                // pick is then 0, which differs from the stored metric, so the alarm switches to
                // Production on that same frame.
                int current = System.Array.IndexOf(RateMetrics, a.metric);
                int pick = Choice(current < 0 ? 0 : current, RateMetricLabels, 3);
                if (RateMetrics[pick] != a.metric)
                {
                    a.metric = RateMetrics[pick];
                    // Values recorded for another metric mean nothing for this one.
                    a.ResetRuntime();
                    if (Metrics.NeedsMax(a.metric))
                    {
                        // Max-based metrics need a fresh machine count, so a recount is requested
                        // instead of waiting for the regular one.
                        AlarmManager.RequestRecountSoon();
                    }
                }
                string window = StatReader.RateWindowName(rateCapable);
                string forced = rateCapable.timeLevel == 5 ? " (the chart is set to totals, so the alarm uses 1 minute)" : "";
                switch (a.metric)
                {
                    case AlarmMetric.MaxProduction:
                        Note("The most this area's powered machines can make per minute, counting proliferator: the game's reference rate.", GameSkin.DimLabel);
                        break;
                    case AlarmMetric.UsePercent:
                        Note("Consumption (" + window + " average" + forced + ") as a % of max production. 90 means you are using 90% of what your machines can make.", GameSkin.DimLabel);
                        break;
                    default:
                        Note("Uses the chart's " + window + " average" + forced + ", the same number the chart shows.", GameSkin.DimLabel);
                        break;
                }
            }
            else
            {
                // Charts without rate support are held to Stock on every frame.
                a.metric = AlarmMetric.Stock;
                GUILayout.Label("  Stock (total items in storage, as the chart shows)");
            }

            GUILayout.Space(4f);
            GUILayout.Label("Trigger", GameSkin.Header);
            // The index is cast to AlarmTrigger, so the order of these labels must match the order
            // of the enum's values. Changing the trigger resets only the timers and keeps the
            // history.
            AlarmTrigger pickedTrigger = (AlarmTrigger)Choice((int)a.trigger, new[] { "Below", "Above", "% drop from average" }, 3);
            if (pickedTrigger != a.trigger)
            {
                a.trigger = pickedTrigger;
                a.ResetRuntimeTimersOnly();
            }
            if (a.trigger == AlarmTrigger.DropPercent)
            {
                // Drop is clamped to 0.1..100 and the average window to at least 0.5 minutes.
                // Typing 150 stores 100, while the field still shows 150.
                Row("Drop %", ref dropText, v => a.dropPercent = Math.Max(0.1, Math.Min(100, v)));
                Row("Average over (minutes)", ref averageText, v => a.averageMinutes = (float)Math.Max(0.5, v));
                GUILayout.BeginHorizontal();
                GUILayout.Label("The average freezes while a drop is in progress.", GameSkin.DimLabel);
                if (GUILayout.Button("Reset average", GUILayout.Width(ButtonWidth(GUI.skin.button, "Reset average"))))
                {
                    // Clears the recorded samples and sets the average to NaN, so it is rebuilt
                    // from new samples.
                    a.history.Clear();
                    a.lastAverage = double.NaN;
                    a.ResetRuntimeTimersOnly();
                }
                GUILayout.EndHorizontal();
            }
            else
            {
                // The threshold label names the unit of the current metric: items, percent or per
                // minute.
                string label = a.metric == AlarmMetric.Stock
                    ? "Threshold (items)"
                    : (a.metric == AlarmMetric.UsePercent ? "Threshold (%)" : "Threshold (per minute)");
                Row(label, ref thresholdText, v => a.threshold = v);
            }
            Row("Hold time (seconds)", ref holdText, v => a.holdSeconds = (float)Math.Max(0, v));

            GUILayout.Space(4f);
            a.playSound = GameSkin.Toggle(a.playSound, "Play sound");
            if (a.playSound)
            {
                Note("Sounds (pick one or more; they play together)", GameSkin.DimLabel);
                // Each row of Sounds.Options holds an id in column 0, which is what a.sounds
                // stores, and a label in column 1. With 7 options, rows start at indexes 0, 3 and
                // 6, and the final index closes the short last row.
                int total = Sounds.Options.GetLength(0);
                const int perRow = 3;
                for (int i = 0; i < total; i++)
                {
                    if (i % perRow == 0) { GUILayout.BeginHorizontal(); }
                    string sound = Sounds.Options[i, 0];
                    bool chosen = a.sounds.Contains(sound);
                    if (ChoiceButton(chosen, Sounds.Options[i, 1]))
                    {
                        if (chosen) { a.sounds.Remove(sound); }
                        else
                        {
                            a.sounds.Add(sound);
                            // Keep the stored list in the option order, whatever the click order.
                            a.sounds.Sort((x, y) => SoundIndex(x).CompareTo(SoundIndex(y)));
                        }
                    }
                    if (i % perRow == perRow - 1 || i == total - 1) { GUILayout.EndHorizontal(); }
                }
                GUILayout.BeginHorizontal();
                if (a.sounds.Count == 0)
                {
                    GUILayout.Label("No sound picked: the alarm will be silent.", GameSkin.DimLabel);
                }
                GUILayout.FlexibleSpace();
                // Test is greyed out while no sound is picked; GUI.enabled is switched back on so
                // later controls stay usable.
                GUI.enabled = a.sounds.Count > 0;
                if (GUILayout.Button("Test", GUILayout.Width(60))) { AlarmManager.PlaySounds(a.sounds, true); }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // A repeat of 0 or less is stored as 0, and a snooze length is never below 0.1
                // minutes.
                Row("Repeat sound every (s, 0 = once)", ref repeatText, v => a.repeatSoundSeconds = (float)Math.Max(0, v));
            }
            Row("Snooze length (minutes)", ref snoozeText, v => a.snoozeMinutes = (float)Math.Max(0.1, v));

            GUILayout.Space(6f);
            // The average appears only for the drop trigger, and the capacity only for UsePercent
            // once a max value exists.
            string average = a.trigger == AlarmTrigger.DropPercent
                ? "   average " + AlarmManager.FormatValue(a, a.lastAverage)
                : "";
            string capacity = a.metric == AlarmMetric.UsePercent && a.hasMax
                ? "   (max production " + AlarmManager.Format(a.lastMax) + "/min)"
                : "";
            // Recount-based metrics show a waiting note until their first value arrives.
            if (Metrics.NeedsRecount(a.metric) && !a.hasValue)
            {
                Note("Now: waiting for the game to count machines and storage (a few seconds)...", GameSkin.DimLabel);
            }
            else
            {
                Note(string.Format("Now: {0}{1}{2}   state: {3}", AlarmManager.FormatValue(a, a.lastValue),
                    capacity, average, a.state), wrapLabel);
            }

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Create and Done both clear the draft flag and restart the hold timers from now.
            // Edits were already applied live, so nothing else needs saving.
            if (GUILayout.Button(editingIsNew ? "Create" : "Done"))
            {
                a.isDraft = false;
                a.ResetRuntimeTimersOnly();
                CloseEditor(false);
            }
            // Delete is offered only for an existing alarm; a new draft is dropped with Cancel
            // instead.
            if (!editingIsNew && GUILayout.Button(RemoveYes))
            {
                AlarmManager.Remove(a);
                CloseEditor(false);
            }
            if (GUILayout.Button(editingIsNew ? "Cancel" : "Close"))
            {
                // discardNew is true here, but CloseEditor removes only a new draft.
                CloseEditor(true);
            }
            GUILayout.EndHorizontal();
            GUI.DragWindow();
        }

        static int SoundIndex(string sound)
        {
            // An id that is not among the options returns int.MaxValue, so it sorts after all
            // known sounds.
            for (int i = 0; i < Sounds.Options.GetLength(0); i++)
            {
                if (Sounds.Options[i, 0] == sound) { return i; }
            }
            return int.MaxValue;
        }

        // Full-width radio buttons, a few per row.
        static int Choice(int current, string[] labels, int perRow)
        {
            // Returns current unless a button is clicked during this event; rows are opened and
            // closed the same way as in the sound grid.
            int picked = current;
            for (int i = 0; i < labels.Length; i++)
            {
                if (i % perRow == 0) { GUILayout.BeginHorizontal(); }
                if (ChoiceButton(i == current, labels[i])) { picked = i; }
                if (i % perRow == perRow - 1 || i == labels.Length - 1) { GUILayout.EndHorizontal(); }
            }
            return picked;
        }

        static bool ChoiceButton(bool on, string label)
        {
            // The selected option uses GameSkin.SelectedButton. A minimum width of 120 keeps a row
            // of buttons evenly sized.
            return GUILayout.Button(label, on ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.MinWidth(120));
        }

        static void Row(string label, ref string text, Action<double> apply)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(230));
            string updated = GUILayout.TextField(text, GUILayout.Width(150));
            GUILayout.EndHorizontal();
            // Acts only when the text changes. Unparsable text stays in the field and the alarm
            // keeps its previous value; apply clamps and stores the parsed number.
            if (updated != text)
            {
                text = updated;
                double parsed;
                if (TryParse(updated, out parsed))
                {
                    apply(parsed);
                }
            }
        }

        // Plain 90, 2.5k, 1.5m and 1,000 all parse, whatever the system culture.
        public static bool TryParse(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            // Commas and underscores are removed as digit separators. Example: " 2.5K " becomes
            // "2.5K", the trailing k sets the scale to 1e3, "2.5" parses, and the result is 2500.
            s = s.Trim().Replace(",", "").Replace("_", "");
            if (s.Length == 0)
            {
                return false;
            }
            double scale = 1;
            char last = char.ToLowerInvariant(s[s.Length - 1]);
            // The suffix is checked case-insensitively. m means million, and g and b both mean
            // 1e9. A bare "k" leaves an empty string, which then fails to parse.
            if (last == 'k')      { scale = 1e3; s = s.Substring(0, s.Length - 1); }
            else if (last == 'm') { scale = 1e6; s = s.Substring(0, s.Length - 1); }
            else if (last == 'g' || last == 'b') { scale = 1e9; s = s.Substring(0, s.Length - 1); }
            double number;
            // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point
            // and an exponent such as 1e3, whatever the system locale.
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                return false;
            }
            value = number * scale;
            return true;
        }

        // ---- Alarm list window ----

        static void DrawList(int id)
        {
            // The scroll view has a fixed height of 280, so a long list scrolls inside the window.
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(280));
            if (AlarmManager.Alarms.Count == 0)
            {
                GUILayout.Label("No alarms yet. Open the Dashboard, click a production or storage chart's menu button, and choose \"Add alarm...\".", GameSkin.DimLabel);
            }
            // A deletion is held until the loop ends, because removing from AlarmManager.Alarms
            // during the foreach would change the collection being enumerated.
            AlarmDefinition pending = null;
            foreach (AlarmDefinition a in AlarmManager.Alarms)
            {
                GUILayout.BeginHorizontal();
                bool enabled = GameSkin.Toggle(a.enabled, "", GUILayout.Width(22));
                if (enabled != a.enabled)
                {
                    a.enabled = enabled;
                    // A re-enabled alarm starts its timers afresh.
                    a.ResetRuntimeTimersOnly();
                }
                GUILayout.Label(string.Format("[{0}] {1} - now {2}", a.state, AlarmManager.Describe(a), AlarmManager.FormatValue(a, a.lastValue)),
                    wrapLabel, GUILayout.ExpandWidth(true));
                // Snooze appears only on raised alarms and Unsnooze only on snoozed ones, so a row
                // shows at most one of them.
                if (a.IsRaised && GUILayout.Button("Snooze", GUILayout.Width(ButtonWidth(GUI.skin.button, "Snooze"))))
                {
                    AlarmManager.Snooze(a, a.snoozeMinutes);
                }
                if (a.state == AlarmState.Snoozed
                    && GUILayout.Button("Unsnooze", GUILayout.Width(ButtonWidth(GUI.skin.button, "Unsnooze"))))
                {
                    AlarmManager.Unsnooze(a);
                }
                if (GUILayout.Button(EditLabel, GUILayout.Width(ButtonWidth(GUI.skin.button, EditLabel))))
                {
                    StatPlan plan = AlarmManager.ResolvePlan(GameMain.data, a);
                    if (plan != null)
                    {
                        OpenEditor(plan);
                    }
                }
                if (GUILayout.Button("Delete", GUILayout.Width(ButtonWidth(GUI.skin.button, "Delete"))))
                {
                    pending = a;
                }
                GUILayout.EndHorizontal();
            }
            if (pending != null)
            {
                // The editor is closed first if it is showing the alarm being deleted, so it does
                // not keep a removed alarm.
                if (editing == pending) { CloseEditor(false); }
                AlarmManager.Remove(pending);
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Close"))
            {
                // Closing only clears the flag; the window position is kept for the next time the
                // list opens.
                listOpen = false;
            }
            GUI.DragWindow();
        }
    }
}
