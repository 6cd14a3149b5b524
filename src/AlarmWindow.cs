/*
 * Draws the mod's IMGUI overlay each frame: a banner of raised alarms, an editor window for one
 * alarm, and a list window of every alarm. Draw returns unless the game is running with its UI
 * shown. It then swaps in the game skin and a scale matrix, lets DrawAll draw the banner and
 * whichever windows are open, and restores both afterwards. All state lives in static fields: the
 * alarm being edited with its text buffers, the windows' open flags and rects, and the banner's
 * drag state and saved position. OpenEditor must run before the editor draws, because it fills the
 * text buffers from the alarm, while AlarmManager holds the alarms and does the snoozing, removing
 * and formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DashboardAlarms
{
    // The alarm editor, the alarm list, and the alert banner.
    //
    // All of it is plain IMGUI, drawn with the game's own styling (see GameSkin) at a scale that keeps
    // it the same size as the game's scaled UI. The windows and the banner can be dragged; the banner's
    // position is saved in the settings.
    public static class AlarmWindow
    {
        /// <summary>
        /// Fixed ids for GUILayout.Window; the two must differ so IMGUI keeps each window's focus
        /// and drag state apart.
        /// </summary>
        private const int EditorWindowId = 228958624;
        private const int ListWindowId = 228958625;

        /// <summary>
        /// The alarm open in the editor; null means the editor is closed. It may be a draft made by
        /// OpenEditor, which CloseEditor(true) removes again while editingIsNew is set.
        /// </summary>
        private static AlarmDefinition editing;
        private static bool editingIsNew;
        /// <summary>
        /// Starts at 0,0 so OpenEditor centres it the first time; after that the dragged position
        /// is kept between openings.
        /// </summary>
        private static Rect editorRect = new Rect(0f, 0f, 440f, 470f);
        /// <summary>
        /// Text buffers for the editor's number fields. They keep whatever was typed, even text
        /// that does not parse, while the alarm only takes values that parse (see Row).
        /// </summary>
        private static string thresholdText = "";
        private static string dropText = "";
        private static string averageText = "";
        private static string holdText = "";
        private static string repeatText = "";
        private static string snoozeText = "";

        /// <summary>
        /// Whether the list window is drawn; flipped by ToggleList and cleared by its Close button
        /// and by Reset.
        /// </summary>
        private static bool listOpen;
        private static Vector2 listScroll;
        /// <summary>
        /// Like editorRect, starts at 0,0 so ToggleList centres it on first opening.
        /// </summary>
        private static Rect listRect = new Rect(0f, 0f, 620f, 360f);

        /// <summary>
        /// Rebuilt by DrawBanner each frame and set to Rect.zero when nothing is raised; the hit
        /// tests and BannerBottomPixels read it between frames.
        /// </summary>
        private static Rect bannerRect;
        /// <summary>
        /// Drag state for DragBanner: bannerMoved tells a real drag from a plain click, and
        /// bannerGrab is the mouse's offset from the banner's corner at the press, so the banner
        /// does not jump to put its corner under the cursor.
        /// </summary>
        private static bool bannerDragging;
        private static bool bannerMoved;
        private static Vector2 bannerGrab;

        // The banner's position, as a fraction of the screen, float.NaN = the default spot at the top
        // in the middle. This is what is saved: the banner keeps its place whatever the resolution.
        internal static float BannerFx = float.NaN;
        /// <summary>
        /// Written by DragBanner while dragging; DrawBanner uses the saved spot only when both
        /// fractions are numbers.
        /// </summary>
        internal static float BannerFy = float.NaN;

        // GUI styles, made once.
        private static GUIStyle bannerStyle;
        /// <summary>
        /// wrapLabel is a word-wrapping copy of the skin's label; the three banner styles come from
        /// GameSkin.
        /// </summary>
        private static GUIStyle wrapLabel;
        private static GUIStyle bannerLineStyle;
        private static GUIStyle bannerSnoozedStyle;
        private static GUIStyle bannerTitleStyle;

        // The height of the banner's content as measured on the last repaint, used instead of the
        // estimate once it is known.
        private static float bannerContentH;

        // The alarm whose removal the banner is asking to confirm, in place of its line.
        private static AlarmDefinition confirmRemove;

        /// <summary>
        /// Reused by ActiveRects so no new list is allocated on each call.
        /// </summary>
        private static readonly List<Rect> activeRects = new List<Rect>();

        /// <summary>
        /// The order must match RateMetricLabels: the editor's choice index is looked up in this
        /// array.
        /// </summary>
        private static readonly AlarmMetric[] RateMetrics =
        {
            AlarmMetric.Production, AlarmMetric.Consumption, AlarmMetric.Net,
            AlarmMetric.MaxProduction, AlarmMetric.UsePercent
        };

        public static bool EditorOpen { get { return editing != null; } }
        public static bool ListOpen { get { return listOpen; } }

        // Whether the cursor is over any of the mod's own drawn windows.
        public static bool MouseOverUs
        {
            get
            {
                // Input.mousePosition has its origin at the bottom left and GUI space at the top
                // left, so y is flipped before the rect tests.
                Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                m /= Scale; // the window rects are in the scaled space the GUI is drawn in
                if (editing != null && editorRect.Contains(m)) { return true; }
                if (listOpen && listRect.Contains(m)) { return true; }
                // The banner counts only while an alarm is raised, the same condition under which
                // DrawBanner draws it.
                return AlarmManager.RaisedCount > 0 && bannerRect.Contains(m);
            }
        }

        // The screen rects the mod's windows and banner are drawn into right now. The same list is
        // reused on each call.
        public static List<Rect> ActiveRects()
        {
            activeRects.Clear();
            // The same conditions Draw checks, so rects are reported only while they are actually
            // being drawn.
            bool dashboardVisible = GameMain.data != null && GameMain.isRunning &&
                UIRoot.instance != null && UIRoot.instance.uiGame.active;
            if (!dashboardVisible) { return activeRects; }
            if (editing != null) { activeRects.Add(editorRect); }
            if (listOpen) { activeRects.Add(listRect); }
            // Width 0 means DrawBanner has not laid the banner out since it was cleared.
            if (AlarmManager.RaisedCount > 0 && bannerRect.width > 0f) { activeRects.Add(bannerRect); }
            return activeRects;
        }

        // Whether a text field has the keyboard, so the global keys that would steal the typing can stand
        // back.
        public static bool Typing
        {
            // keyboardControl 0 means no control has focus; OpenEditor and CloseEditor set it to
            // 0, so focus left over from a closed window does not count.
            get { return (editing != null || listOpen) && GUIUtility.keyboardControl != 0; }
        }

        /// <summary>
        /// Floored at 0.5, so the overlay never shrinks below half size and the divisions by Scale
        /// are never by zero.
        /// </summary>
        private static float Scale { get { return Mathf.Max(0.5f, Plugin.UiScale); } }

        // The bottom of the alarm banner in real screen pixels; 0 when there is none or when it has been
        // moved away from its default spot.
        internal static float BannerBottomPixels
        {
            get
            {
                // Only a banner in its default spot reports its bottom. For example, default y 70
                // and height 100 at scale 1.5 give (70 + 100) * 1.5 = 255 pixels.
                if (AlarmManager.RaisedCount <= 0 || bannerRect.height <= 0f || !float.IsNaN(BannerFx)) { return 0f; }
                return bannerRect.yMax * Scale; // the banner's rect is in the scaled screen space the GUI is drawn in
            }
        }

        /// <summary>
        /// Opens the editor on the chart's existing alarm, found by plan id, or on a new draft for
        /// that chart. Either way the text buffers are refilled from the alarm.
        /// </summary>
        public static void OpenEditor(StatPlan plan)
        {
            AlarmDefinition existing = AlarmManager.Find(plan.id);
            if (existing != null)
            {
                editing = existing;
                editingIsNew = false;
            }
            else
            {
                editing = AlarmManager.CreateFor(plan);
                // isDraft stays set until Create clears it; Cancel or Close removes the draft
                // through CloseEditor(true).
                editing.isDraft = true;
                editingIsNew = true;
                // Storage charts alarm on stock by default; production charts on the production rate.
                if (StatReader.SupportsRate(plan)) { editing.metric = AlarmMetric.Production; }
            }

            // "0.###" with the invariant culture shows up to three decimals with a dot, which
            // TryParse reads back. For example, 2.5 shows as "2.5" and 1000 as "1000".
            thresholdText = editing.threshold.ToString("0.###", CultureInfo.InvariantCulture);
            dropText = editing.dropPercent.ToString("0.###", CultureInfo.InvariantCulture);
            averageText = editing.averageMinutes.ToString("0.###", CultureInfo.InvariantCulture);
            holdText = editing.holdSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            repeatText = editing.repeatSoundSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            snoozeText = editing.snoozeMinutes.ToString("0.###", CultureInfo.InvariantCulture);

            // Centred only while the rect is still at its start corner: across the middle and a
            // third of the way down. On a 1920-wide screen at scale 1 this gives x = (1920 - 440)
            // / 2 = 740.
            if (editorRect.x <= 0f && editorRect.y <= 0f)
            {
                editorRect.x = (Screen.width / Scale - editorRect.width) / 2f;
                editorRect.y = (Screen.height / Scale - editorRect.height) / 3f;
            }
            // Drops keyboard focus so a field from the previous alarm does not keep taking the
            // typing.
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// discardNew removes the alarm only if it is a new draft; an existing alarm is never
        /// removed here.
        /// </summary>
        public static void CloseEditor(bool discardNew)
        {
            if (editing != null && editingIsNew && discardNew) { AlarmManager.Remove(editing); }
            editing = null;
            editingIsNew = false;
            GUIUtility.keyboardControl = 0;
        }

        public static void ToggleList()
        {
            listOpen = !listOpen;
            // Centred the same way as the editor, on first opening only.
            if (listOpen && listRect.x <= 0f && listRect.y <= 0f)
            {
                listRect.x = (Screen.width / Scale - listRect.width) / 2f;
                listRect.y = (Screen.height / Scale - listRect.height) / 3f;
            }
        }

        /// <summary>
        /// Closes the editor and the list without removing a draft and without touching keyboard
        /// focus.
        /// </summary>
        public static void Reset()
        {
            editing = null;
            editingIsNew = false;
            listOpen = false;
        }

        // ---------------- drawing ----------------

        public static void Draw()
        {
            // Nothing is drawn outside a running game or while the game's own UI is hidden.
            if (GameMain.data == null || !GameMain.isRunning) { return; }
            if (UIRoot.instance == null || !UIRoot.instance.uiGame.active) { return; }

            // The skin and the matrix are restored in finally, so an exception while drawing does
            // not leave the game's other IMGUI drawing with them.
            GUISkin previousSkin = GUI.skin;
            GUI.skin = GameSkin.Skin;
            EnsureStyles();

            // Scale the whole drawing from the top-left corner so it comes out the same physical size
            // when the game's own UI is scaled down for this screen.
            Matrix4x4 previousMatrix = GUI.matrix;
            float s = Scale;
            // From here on, every rect is in screen space divided by s, which is why the layout
            // code divides Screen sizes by Scale.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));

            try
            {
                DrawAll();
            }
            finally
            {
                GUI.matrix = previousMatrix;
                GUI.skin = previousSkin;
            }
        }

        /// <summary>
        /// The banner is drawn first, then the editor, then the list window, each only if there is
        /// something to show.
        /// </summary>
        private static void DrawAll()
        {
            DrawBanner();

            if (editing != null)
            {
                // If the alarm was removed elsewhere, the editor closes instead of drawing an
                // alarm that no longer exists.
                if (!AlarmManager.Alarms.Contains(editing)) { editing = null; }
                else
                {
                    // GUILayout.Window returns the rect as moved by GUI.DragWindow, so storing it
                    // keeps the drag.
                    editorRect = GUILayout.Window(EditorWindowId, editorRect, DrawEditor,
                        L.T("Dashboard alarm", "仪表盘警报"));
                }
            }
            if (listOpen)
            {
                // Assigned back for the same reason as the editor's rect.
                listRect = GUILayout.Window(ListWindowId, listRect, DrawList, L.T("Dashboard alarms", "仪表盘警报"));
            }
        }

        internal static void EnsureStyles()
        {
            // Built once, on the first draw, when GUI.skin is already the game skin; bannerStyle
            // being set marks that it is done.
            if (bannerStyle != null) { return; }
            bannerStyle = new GUIStyle(GUI.skin.box);
            wrapLabel = new GUIStyle(GUI.skin.label) { wordWrap = true };
            bannerLineStyle = GameSkin.BannerLine;
            bannerTitleStyle = GameSkin.BannerTitle;
            bannerSnoozedStyle = GameSkin.BannerSnoozed;
        }

        private static void DrawBanner()
        {
            // With nothing raised, the rect, drag and measured height are cleared, so hit tests
            // see no banner and a later banner is measured afresh.
            int raised = AlarmManager.RaisedCount;
            if (raised == 0)
            {
                bannerRect = Rect.zero;
                bannerDragging = false;
                bannerContentH = 0f;
                return;
            }

            int shown = AlarmManager.ShownCount;
            // ShownCount includes alarms beyond the raised ones, and those extras are counted as
            // snoozed for the title.
            int snoozed = shown - raised;
            const int MaxLines = 5;
            // At most 760 wide, with 20 spare at each side. For example, a 1280-wide screen at
            // scale 2 gives 640 - 40 = 600.
            float width = Mathf.Min(760f, Screen.width / Scale - 40f);

            // Compose the lines first so the banner can be sized to fit them.
            GUIStyle button = GUI.skin.button;
            // No more than five alarm lines; the rest are summed up in one "...more" line.
            int lineCount = Math.Min(raised, MaxLines);
            List<KeyValuePair<AlarmDefinition, string>> lines = new List<KeyValuePair<AlarmDefinition, string>>();
            // Each pass picks alarms by state, in list order. Pass 0 takes those in the Alarming
            // state until lineCount lines are taken.
            for (int pass = 0; pass < 1; pass++)
            {
                foreach (AlarmDefinition a in AlarmManager.Alarms)
                {
                    bool wanted = pass == 0 ? a.state == AlarmState.Alarming : a.state == AlarmState.Snoozed;
                    if (!wanted || lines.Count >= lineCount) { continue; }
                    // The snooze tag puts the remaining snooze time before the description.
                    string snoozeTag = a.state == AlarmState.Snoozed
                        ? L.T("(snoozed, " + FormatDuration(AlarmManager.SnoozeSecondsLeft(a)) + " left)  ",
                              "（已暂停，剩余 " + FormatDuration(AlarmManager.SnoozeSecondsLeft(a)) + "）  ")
                        : "";
                    lines.Add(new KeyValuePair<AlarmDefinition, string>(a,
                        L.T(snoozeTag + AlarmManager.Describe(a) + "  -  now " + AlarmManager.FormatValue(a, a.lastValue),
                            snoozeTag + AlarmManager.Describe(a) + "  -  当前 " + AlarmManager.FormatValue(a, a.lastValue))));
                }
            }
            // Estimates the height of the lines. Each alarm row takes the taller of a button and
            // its wrapped label, plus 6. A row under confirmation takes the question, a gap, the
            // button row and another gap.
            float rows = 0f;
            bool confirming = false;
            foreach (KeyValuePair<AlarmDefinition, string> item in lines)
            {
                if (item.Key == confirmRemove)
                {
                    // the question and its buttons, instead of its alarm row
                    confirming = true;
                    float w = width - 16f - bannerLineStyle.margin.horizontal;
                    rows += WrappedHeight(bannerLineStyle, RemoveQuestion(item.Key), w) + 6f + button.CalcHeight(new GUIContent(RemoveYes), 80f) + 6f;
                    continue;
                }
                float maxLabel = width - 16f - RowButtonsWidth(button, item.Key) - 6f;
                rows += Mathf.Max(button.CalcHeight(new GUIContent("x"), 80f), WrappedHeight(LineStyle(item.Key), item.Value, maxLabel)) + 6f;
            }
            // If the alarm awaiting confirmation is no longer among the lines (removed, no longer
            // raised, or past the first five), the question is dropped.
            if (!confirming) { confirmRemove = null; }

            float headerRow = button.CalcHeight(new GUIContent(L.T("List", "列表")), 60f) + 6f;
            // Room for the summary line when more alarms are raised than shown.
            if (raised > lineCount) { rows += bannerLineStyle.CalcHeight(new GUIContent("x"), width - 16f); } // the "...more" line
            float minHeight = headerRow + rows;
            // After the first repaint, the measured height replaces the estimate; minHeight is
            // still used for the layout area below.
            float contentH = bannerContentH > 0f ? bannerContentH : minHeight;
            // 8 of padding top and bottom; a content height of 120 gives a banner 136 high.
            float height = 8f + contentH + 8f;

            float sw = Screen.width / Scale;
            float sh = Screen.height / Scale;
            bool moved = !float.IsNaN(BannerFx) && !float.IsNaN(BannerFy);
            // BannerFx stores the centre's fraction across and BannerFy the top's fraction down.
            // With Fx 0.5, a screen 1920 wide and a width of 760: 960 - 380 = 580. Unmoved, the
            // banner is centred at y 70.
            float targetX = moved ? BannerFx * sw - width / 2f : (sw - width) / 2f;
            float targetY = moved ? BannerFy * sh : 70f;
            // Clamping keeps the banner on screen; Mathf.Max(0, ...) covers a screen smaller than
            // the banner, which then sits at 0.
            bannerRect = new Rect(
                Mathf.Clamp(targetX, 0f, Mathf.Max(0f, sw - width)),
                Mathf.Clamp(targetY, 0f, Mathf.Max(0f, sh - height)),
                width, height);

            GameSkin.DrawBannerPanel(bannerRect, raised > 0); // while something is still alarming, the accent border is lit

            // The layout area runs 400 below the banner, so content taller than the estimate is
            // laid out in full and measured, instead of being clipped.
            GUILayout.BeginArea(new Rect(bannerRect.x + 8f, bannerRect.y + 8f, width - 16f, Mathf.Max(height, minHeight + 16f) + 400f));
            GUILayout.BeginHorizontal();
            string title = raised > 0
                ? L.T(raised + " dashboard alarm" + (raised == 1 ? "" : "s"), raised + " 个仪表盘警报")
                : L.T("Dashboard alarms", "仪表盘警报");
            if (snoozed > 0) { title += L.T(" (" + snoozed + " snoozed)", "（" + snoozed + " 个已暂停）"); }
            GUILayout.Label(title, bannerTitleStyle, GUILayout.ExpandWidth(true));
            // Snooze all is offered only when two or more alarms are raised.
            if (raised >= 2 && GUILayout.Button(SnoozeAllLabel, GUILayout.Width(ButtonWidth(button, SnoozeAllLabel))))
            {
                AlarmManager.SnoozeAllRaised();
            }
            if (GUILayout.Button(L.T("List", "列表"), GUILayout.Width(ButtonWidth(button, L.T("List", "列表")))))
            {
                ToggleList();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            // A row whose removal is waiting for a yes or no shows the question in its place.
            foreach (KeyValuePair<AlarmDefinition, string> item in lines)
            {
                AlarmDefinition a = item.Key;
                // The row awaiting confirmation shows the question and Delete/Keep buttons in
                // place of its line and buttons.
                if (a == confirmRemove)
                {
                    float qw = width - 16f - bannerLineStyle.margin.horizontal;
                    GUILayout.Label(RemoveQuestion(a), bannerLineStyle, GUILayout.Width(qw), GUILayout.Height(WrappedHeight(bannerLineStyle, RemoveQuestion(a), qw)));
                    GUILayout.Space(6f);
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button(RemoveYes, GUILayout.Width(ButtonWidth(button, RemoveYes))))
                    {
                        // If the editor is open on this alarm, it closes without discarding, since
                        // the alarm is already removed.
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
                // Width left for the label after the row's three buttons, matching the estimate
                // above.
                float maxLabel = width - 16f - RowButtonsWidth(button, a) - 6f;
                // The line is word wrapped: an unwrapped label overflows its GUILayout width into the buttons.
                GUILayout.BeginHorizontal();
                // Fixed width and computed height make the label wrap within its own column.
                GUILayout.Label(item.Value, LineStyle(a), GUILayout.Width(maxLabel), GUILayout.Height(WrappedHeight(LineStyle(a), item.Value, maxLabel)));
                GUILayout.Space(6f);
                // One button toggles: it unsnoozes a snoozed alarm, and otherwise snoozes it for
                // the alarm's own snooze length.
                if (GUILayout.Button(action, GUILayout.Width(ButtonWidth(button, action))))
                {
                    if (a.state == AlarmState.Snoozed) { AlarmManager.Unsnooze(a); }
                    else { AlarmManager.Snooze(a, a.snoozeMinutes); }
                }
                GUILayout.Space(6f);
                if (GUILayout.Button(EditLabel, GUILayout.Width(ButtonWidth(button, EditLabel))))
                {
                    // ResolvePlan gives null when the chart is gone, and then the click does
                    // nothing.
                    StatPlan plan = AlarmManager.ResolvePlan(GameMain.data, a);
                    if (plan != null) { OpenEditor(plan); }
                }
                GUILayout.Space(6f);
                if (GUILayout.Button(RemoveAsk, GUILayout.Width(ButtonWidth(button, RemoveAsk))))
                {
                    // Only marks the alarm; the question replaces its row from the next frame on.
                    confirmRemove = a;
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
            }
            if (raised > lineCount)
            {
                GUILayout.Label(L.T("...and " + (raised - lineCount) + " more (List shows all)",
                    "……还有 " + (raised - lineCount) + " 个（列表中显示全部）"), bannerLineStyle);
            }

            // The real height of the banner's content, measured while drawing it, so the next frame's banner
            // is the height its content needed instead of the estimate above.
            GUILayout.Label(GUIContent.none, GUIStyle.none, GUILayout.Height(1f));
            // GetLastRect is only meaningful during Repaint; in the Layout pass it does not hold
            // the real rect.
            if (Event.current.type == EventType.Repaint)
            {
                bannerContentH = GUILayoutUtility.GetLastRect().yMax;
            }
            GUILayout.EndArea();
            // Handled after the content, so a press on a button is used by that button first and
            // DragBanner only sees presses on the banner's background.
            DragBanner(sw, sh);
        }

        // Dragging the banner, and a double click to put it back in its default spot.
        private static void DragBanner(float sw, float sh)
        {
            Event e = Event.current;
            // Only a left press inside the banner starts anything.
            if (e.type == EventType.MouseDown && e.button == 0 && bannerRect.Contains(e.mousePosition))
            {
                // The second press of a double click saves NaN, which stands for the default spot.
                if (e.clickCount == 2) // back to the default spot
                {
                    bannerDragging = false;
                    Plugin.SaveBannerPosition(float.NaN, float.NaN);
                }
                else
                {
                    bannerDragging = true;
                    bannerMoved = false;
                    // Keeping the grab offset lets the banner move with the cursor without
                    // snapping its corner to it.
                    bannerGrab = e.mousePosition - bannerRect.position;
                }
                e.Use();
                return;
            }
            if (bannerDragging && e.type == EventType.MouseDrag)
            {
                // p is the new top-left corner, clamped to the screen, and it is stored as
                // fractions. For example, p.x 580 with width 760 on 1920 gives (580 + 380) / 1920
                // = 0.5.
                Vector2 p = e.mousePosition - bannerGrab;
                p.x = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, sw - bannerRect.width));
                p.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, sh - bannerRect.height));
                BannerFx = (p.x + bannerRect.width / 2f) / sw;
                BannerFy = p.y / sh;
                // A press and release with no drag in between saves nothing.
                bannerMoved = true;
                e.Use();
                return;
            }
            // rawType lets the release end the drag even if the event was already used by
            // something else.
            if (bannerDragging && e.rawType == EventType.MouseUp)
            {
                bannerDragging = false;
                if (bannerMoved) { Plugin.SaveBannerPosition(BannerFx, BannerFy); }
                e.Use();
            }
        }

        private static void Note(string text, GUIStyle style)
        {
            // The label's width is the editor's width less the window padding and the style's
            // margin, so the height fits the wrapped text.
            float width = editorRect.width - GUI.skin.window.padding.horizontal - style.margin.horizontal;
            GUILayout.Label(text, style, GUILayout.Height(WrappedHeight(style, text, width)));
        }

        /// <summary>
        /// Single-line copies of styles, one per style instance, made on first use by
        /// WrappedHeight.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> singleLine = new Dictionary<GUIStyle, GUIStyle>();

        // The height of `text` wrapped to `width` in `style`. The style's own CalcHeight can come out
        // short for a long wrapping label, so this also counts the lines a word wrap needs, measured with
        // a single-line copy of the style and each line filled to no more than 94% of the width, and
        // takes the larger of the two.
        private static float WrappedHeight(GUIStyle style, string text, float width)
        {
            if (!singleLine.TryGetValue(style, out GUIStyle single))
            {
                single = new GUIStyle(style) { wordWrap = false };
                singleLine[style] = single;
            }
            float padding = style.padding.horizontal;
            // Lines are filled to 94% of the space inside the padding, and never less than 20
            // wide.
            float maxWidth = Mathf.Max(20f, (width - padding) * 0.94f);
            // The height of one text line, measured on "Ag" to cover ascenders and descenders.
            float line = single.CalcSize(new GUIContent("Ag")).y - style.padding.vertical;
            // The width of a space, taken as the difference between "a a" and "aa".
            float space = single.CalcSize(new GUIContent("a a")).x - single.CalcSize(new GUIContent("aa")).x;
            int lines = 1;
            float len = 0f;
            // Null text counts as empty; runs of spaces give empty words, which are skipped.
            foreach (string word in (text ?? "").Split(' '))
            {
                if (word.Length == 0) { continue; }
                float w = single.CalcSize(new GUIContent(word)).x - padding;
                // Greedy wrap: a word that does not fit starts a new line. With maxWidth 100,
                // words 60 and 50 wide and a space of 5: 60 + 5 + 50 = 115 > 100, so two lines.
                if (len > 0f && len + space + w > maxWidth) { lines++; len = w; }
                else { len += (len > 0f ? space : 0f) + w; }
            }
            float needed = lines * line * 1.15f + style.padding.vertical + 2f;
            return Mathf.Max(style.CalcHeight(new GUIContent(text), width), needed);
        }

        // The banner's remove button and its confirmation.
        private static string RemoveAsk { get { return L.T("Remove...", "移除……"); } }
        private static string RemoveYes { get { return L.T("Delete alarm", "删除警报"); } }
        private static string RemoveNo { get { return L.T("Keep", "保留"); } }
        /// <summary>
        /// The confirmation text, naming the alarm by AlarmManager.Describe.
        /// </summary>
        private static string RemoveQuestion(AlarmDefinition a)
        {
            return L.T("Delete this alarm? It stops watching " + AlarmManager.Describe(a) + " and won't sound again. " +
                "The chart stays on your dashboard. To be warned again later, add a new alarm from the chart's menu.",
                       "删除此警报？它将停止监视 " + AlarmManager.Describe(a) + "，且不会再响。" +
                "图表仍保留在仪表盘上。以后如需提醒，请从图表菜单重新添加警报。");
        }

        // The width the banner row's three buttons take, with their margins.
        private static float RowButtonsWidth(GUIStyle button, AlarmDefinition a)
        {
            float buttons = ButtonWidth(button, RowAction(a)) + ButtonWidth(button, EditLabel) + ButtonWidth(button, RemoveAsk);
            // Adds one margin per button, the line's margin and 22 of slack; DrawBanner subtracts
            // this from the banner width to get the label's width.
            return buttons + 3 * button.margin.horizontal + bannerLineStyle.margin.horizontal + 18f + 4f;
        }

        private static string EditLabel { get { return L.T("Edit", "编辑"); } }
        private static string SnoozeAllLabel { get { return L.T("Snooze all", "全部暂停"); } }
        /// <summary>
        /// The row's action reads Unsnooze for a snoozed alarm, and otherwise Snooze with its
        /// length.
        /// </summary>
        private static string RowAction(AlarmDefinition a) { return a.state == AlarmState.Snoozed ? L.T("Unsnooze", "取消暂停") : SnoozeLabel(a); }
        private static GUIStyle LineStyle(AlarmDefinition a) { return a.state == AlarmState.Snoozed ? bannerSnoozedStyle : bannerLineStyle; }

        private static string FormatDuration(float seconds)
        {
            // Rounded up. For example, 45 gives "45s", 59.2 becomes 60 and gives "1:00", and 125
            // gives "2:05".
            int total = Mathf.CeilToInt(seconds);
            if (total < 60) { return string.Format("{0}s", total); }
            return string.Format("{0}:{1:00}", total / 60, total % 60);
        }

        private static string SnoozeLabel(AlarmDefinition a)
        {
            // The length shows with at most one decimal: 5 gives "Snooze 5 min", 2.5 gives "Snooze
            // 2.5 min".
            return L.T("Snooze " + a.snoozeMinutes.ToString("0.#") + " min", "暂停 " + a.snoozeMinutes.ToString("0.#") + " 分钟");
        }

        private static float ButtonWidth(GUIStyle style, string text)
        {
            // The text's width plus 12, so labels do not touch the button's edges.
            return style.CalcSize(new GUIContent(text)).x + 12f;
        }

        /// <summary>
        /// Draws the editor body. Every edit writes straight into the alarm, so Done only finalises
        /// it. A chart that no longer exists gets only a Close button, which also discards a new
        /// draft.
        /// </summary>
        private static void DrawEditor(int id)
        {
            // Capture the alarm being edited once: the result button below can close this window and
            // null the field, and the rows after it must still read the right values.
            AlarmDefinition a = editing;
            StatPlan plan = AlarmManager.ResolvePlan(GameMain.data, a);
            if (plan == null)
            {
                GUILayout.Label(L.T("This chart no longer exists.", "此图表已不存在。"));
                if (GUILayout.Button(L.T("Close", "关闭"))) { CloseEditor(true); }
                GUI.DragWindow();
                return;
            }

            Note(L.T("Chart: ", "图表：") + plan.displayName + "  -  " + StatReader.ItemName(a.itemId)
                    + ", " + StatReader.AreaName(GameMain.data, a.astroFilter), wrapLabel);
            GUILayout.Space(4f);

            a.enabled = GameSkin.Toggle(a.enabled, L.T("Alarm enabled", "启用警报"));
            GUILayout.Space(4f);

            GUILayout.Label(L.T("Watch", "监视"), GameSkin.Header);
            // Production charts offer the rate metrics; any other chart is fixed to stock.
            if (plan is AstroItemProductionStatPlan production)
            {
                // A metric not in RateMetrics, such as Stock, shows the first option as selected.
                int metricIndex = Array.IndexOf(RateMetrics, a.metric);
                int choice = Choice(metricIndex < 0 ? 0 : metricIndex, RateMetricLabels, 3);
                // A new metric resets the alarm's runtime, and metrics that need the machines' max
                // production ask for a recount soon.
                if (RateMetrics[choice] != a.metric)
                {
                    a.metric = RateMetrics[choice];
                    a.ResetRuntime();
                    if (Metrics.NeedsMax(a.metric)) { AlarmManager.RequestRecountSoon(); }
                }
                string window = StatReader.RateWindowName(production);
                // When the chart's time level is 5, the note adds that the alarm uses one minute.
                string windowNote = production.timeLevel == 5
                    ? L.T(" (the chart is set to totals, so the alarm uses 1 minute)", "（图表设为总计，因此警报使用 1 分钟）")
                    : "";
                switch (a.metric)
                {
                    case AlarmMetric.MaxProduction:
                        Note(L.T("The most this area's powered machines can make per minute, counting proliferator: the " +
                                 "game's reference rate.", "该区域通电设备每分钟最多能生产的数量（计入增产剂）：即游戏的参考速率。"), GameSkin.DimLabel);
                        break;
                    case AlarmMetric.UsePercent:
                        Note(L.T("Consumption (" + window + " average" + windowNote + ") as a % of max production. " +
                                 "90 means you are using 90% of what your machines can make.",
                                 "消耗（" + window + "平均" + windowNote + "）占最大产能的百分比。90 表示你使用了设备产能的 90%。"), GameSkin.DimLabel);
                        break;
                    default:
                        Note(L.T("Uses the chart's " + window + " average" + windowNote + ", the same number the chart shows.",
                                 "使用图表的" + window + "平均值" + windowNote + "，与图表显示的数字相同。"), GameSkin.DimLabel);
                        break;
                }
            }
            else
            {
                // Any chart that is not a production chart alarms on stock, set on every draw.
                a.metric = AlarmMetric.Stock;
                GUILayout.Label(L.T("  Stock (total items in storage, as the chart shows)", "  库存（仓储中的物品总数，与图表一致）"));
            }
            GUILayout.Space(4f);

            GUILayout.Label(L.T("Trigger", "触发条件"), GameSkin.Header);
            // The index is cast straight to AlarmTrigger, so the labels' order must follow the
            // enum's numeric values.
            AlarmTrigger trigger = (AlarmTrigger)Choice((int)a.trigger,
                new[] { L.T("Below", "低于"), L.T("Above", "高于"), L.T("% drop from average", "低于平均值 %") }, 3);
            // A different trigger resets only the timers, not the collected values.
            if (trigger != a.trigger)
            {
                a.trigger = trigger;
                a.ResetRuntimeTimersOnly();
            }
            if (a.trigger == AlarmTrigger.DropPercent)
            {
                // The drop is kept between 0.1 and 100 percent, and the average window is at least
                // half a minute.
                Row(L.T("Drop %", "下降 %"), ref dropText, v => { a.dropPercent = Math.Max(0.1, Math.Min(100.0, v)); });
                Row(L.T("Average over (minutes)", "平均时长（分钟）"), ref averageText, v => { a.averageMinutes = (float)Math.Max(0.5, v); });
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("The average freezes while a drop is in progress.", "下降期间平均值保持不变。"), GameSkin.DimLabel);
                if (GUILayout.Button(L.T("Reset average", "重置平均值"), GUILayout.Width(ButtonWidth(GUI.skin.button, L.T("Reset average", "重置平均值")))))
                {
                    // Clearing the history and setting lastAverage to NaN starts the average over.
                    a.history.Clear();
                    a.lastAverage = double.NaN;
                    a.ResetRuntimeTimersOnly();
                }
                GUILayout.EndHorizontal();
            }
            else
            {
                // The label follows the metric: items for stock, percent for use %, per minute
                // otherwise. The threshold itself is not clamped.
                Row(a.metric == AlarmMetric.Stock ? L.T("Threshold (items)", "阈值（个）")
                    : a.metric == AlarmMetric.UsePercent ? L.T("Threshold (%)", "阈值（%）") : L.T("Threshold (per minute)", "阈值（每分钟）"),
                    ref thresholdText, v => { a.threshold = v; });
            }
            // The hold time is never negative.
            Row(L.T("Hold time (seconds)", "持续时间（秒）"), ref holdText, v => { a.holdSeconds = (float)Math.Max(0.0, v); });
            GUILayout.Space(4f);

            a.playSound = GameSkin.Toggle(a.playSound, L.T("Play sound", "播放声音"));
            if (a.playSound)
            {
                Note(L.T("Sounds (pick one or more; they play together)", "声音（可选一个或多个，会同时播放）"), GameSkin.DimLabel);
                // One toggle button per sound, in rows of three; the last row closes early when
                // the count is not a multiple of three.
                int soundCount = Sounds.Options.GetLength(0);
                for (int i = 0; i < soundCount; i++)
                {
                    if (i % 3 == 0) { GUILayout.BeginHorizontal(); }
                    string name = Sounds.Options[i, 0];
                    bool selected = a.sounds.Contains(name);
                    if (ChoiceButton(selected, Sounds.Label(i)))
                    {
                        if (selected) { a.sounds.Remove(name); }
                        else
                        {
                            a.sounds.Add(name);
                            // Sorted by position in Sounds.Options, so the list does not depend on
                            // click order; unknown names sort last through int.MaxValue.
                            a.sounds.Sort((x, y) => SoundIndex(x).CompareTo(SoundIndex(y)));
                        }
                    }
                    if (i % 3 == 2 || i == soundCount - 1) { GUILayout.EndHorizontal(); }
                }
                GUILayout.BeginHorizontal();
                if (a.sounds.Count == 0)
                {
                    GUILayout.Label(L.T("No sound picked: the alarm will be silent.", "未选择声音：警报将静音。"), GameSkin.DimLabel);
                }
                GUILayout.FlexibleSpace();
                // With no sound picked, Test is greyed out; GUI.enabled is set back to true for
                // the controls after it.
                GUI.enabled = a.sounds.Count > 0;
                if (GUILayout.Button(L.T("Test", "试听"), GUILayout.Width(60f)))
                {
                    AlarmManager.PlaySounds(a.sounds, true);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                Row(L.T("Repeat sound every (s, 0 = once)", "重复播放间隔（秒，0 = 一次）"), ref repeatText, v => { a.repeatSoundSeconds = (float)Math.Max(0.0, v); });
            }
            // The snooze length is at least 0.1 minutes.
            Row(L.T("Snooze length (minutes)", "暂停时长（分钟）"), ref snoozeText, v => { a.snoozeMinutes = (float)Math.Max(0.1, v); });
            GUILayout.Space(6f);

            string avg = a.trigger == AlarmTrigger.DropPercent
                ? L.T("   average ", "   平均 ") + AlarmManager.FormatValue(a, a.lastAverage) : "";
            string maxNow = a.metric == AlarmMetric.UsePercent && a.hasMax
                ? L.T("   (max production " + AlarmManager.Format(a.lastMax) + "/min)", "   （最大产能 " + AlarmManager.Format(a.lastMax) + "/分钟）") : "";
            // Metrics that need a count of machines and storage show a waiting note until the
            // first value arrives.
            if (Metrics.NeedsRecount(a.metric) && !a.hasValue)
            {
                Note(L.T("Now: waiting for the game to count machines and storage (a few seconds)...",
                         "当前：等待游戏统计设备和仓储（几秒钟）……"), GameSkin.DimLabel);
            }
            else
            {
                Note(L.T("Now: " + AlarmManager.FormatValue(a, a.lastValue) + maxNow + avg + "   state: " + Metrics.StateName(a.state),
                         "当前：" + AlarmManager.FormatValue(a, a.lastValue) + maxNow + avg + "   状态：" + Metrics.StateName(a.state)),
                     wrapLabel);
            }
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            // Create or Done clears the draft flag, resets the timers and closes, keeping the
            // alarm.
            if (GUILayout.Button(editingIsNew ? L.T("Create", "创建") : L.T("Done", "完成")))
            {
                a.isDraft = false;
                a.ResetRuntimeTimersOnly();
                CloseEditor(false);
            }
            // Delete is offered only for an alarm that existed before the editor opened; a new
            // draft is dropped with Cancel instead.
            if (!editingIsNew && GUILayout.Button(L.T("Delete alarm", "删除警报")))
            {
                AlarmManager.Remove(a);
                CloseEditor(false);
            }
            if (GUILayout.Button(editingIsNew ? L.T("Cancel", "取消") : L.T("Close", "关闭"))) { CloseEditor(true); }
            GUILayout.EndHorizontal();
            L.DrawNote();
            // Called last, so the controls above get their clicks before the window's drag area
            // does.
            GUI.DragWindow();
        }

        /// <summary>
        /// Same order as RateMetrics; a new array is built on each call, so the current language is
        /// used.
        /// </summary>
        private static string[] RateMetricLabels
        {
            get
            {
                return new[]
                {
                    L.T("Production/min", "产量/分钟"), L.T("Consumption/min", "消耗/分钟"),
                    L.T("Net/min", "净产量/分钟"), L.T("Max production/min", "最大产能/分钟"), L.T("Use % of max", "占最大产能 %")
                };
            }
        }

        /// <summary>
        /// The sound's row in Sounds.Options, or int.MaxValue when it is not there.
        /// </summary>
        private static int SoundIndex(string sound)
        {
            for (int i = 0; i < Sounds.Options.GetLength(0); i++)
            {
                if (Sounds.Options[i, 0] == sound) { return i; }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Lays out toggle buttons in rows of perRow and returns the clicked index, or current if
        /// none was clicked. Five labels with perRow 3 give rows 0-2 and 3-4.
        /// </summary>
        private static int Choice(int current, string[] labels, int perRow)
        {
            int next = current;
            for (int i = 0; i < labels.Length; i++)
            {
                if (i % perRow == 0) { GUILayout.BeginHorizontal(); }
                if (ChoiceButton(i == current, labels[i])) { next = i; }
                if (i % perRow == perRow - 1 || i == labels.Length - 1) { GUILayout.EndHorizontal(); }
            }
            return next;
        }

        private static bool ChoiceButton(bool on, string label)
        {
            // The selected option draws with the game's selected-button style; every button is at
            // least 120 wide.
            return GUILayout.Button(label, on ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.MinWidth(120f));
        }

        /// <summary>
        /// A labelled text field. The alarm is updated only when the text changed and parses;
        /// otherwise the text stays in the field and the alarm keeps its old value.
        /// </summary>
        private static void Row(string label, ref string text, Action<double> apply)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(230f));
            string field = GUILayout.TextField(text, GUILayout.Width(150f));
            GUILayout.EndHorizontal();
            if (field != text)
            {
                text = field;
                if (TryParse(field, out double parsed)) { apply(parsed); }
            }
        }

        // Parses numbers such as "20", "1,000", "2.5k", "1.25m", "3g"/"3b".
        public static bool TryParse(string s, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            // Commas and underscores are dropped as digit separators, so the only decimal mark is
            // a dot.
            s = s.Trim().Replace(",", "").Replace("_", "");
            if (s.Length == 0) { return false; }
            double scale = 1.0;
            // One suffix letter, in either case, scales the number: "2.5k" gives 2500, "1.25m"
            // gives 1250000, "3b" gives 3e9. A lone "k" leaves an empty string, which fails to
            // parse.
            char last = char.ToLowerInvariant(s[s.Length - 1]);
            if (last == 'k') { scale = 1e3; s = s.Substring(0, s.Length - 1); }
            else if (last == 'm') { scale = 1e6; s = s.Substring(0, s.Length - 1); }
            else if (last == 'g' || last == 'b') { scale = 1e9; s = s.Substring(0, s.Length - 1); }
            // NumberStyles.Float also takes signs and exponents, so "1e3" gives 1000.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) { return false; }
            value = parsed * scale;
            return true;
        }

        // ---------------- list window ----------------

        private static void DrawList(int id)
        {
            // The list of alarm rows, 280 high, with the window's buttons below it.
            listScroll = DrawAlarmRows(listScroll, 280f);
            GUILayout.BeginHorizontal();
            // The Route Optimizer button appears only when that link reports it is present.
            if (RouteOptimizerLink.Present && GUILayout.Button(L.T("Route Optimizer", "航线优化器")))
            {
                RouteOptimizerLink.ToggleWindow();
            }
            if (GUILayout.Button(L.T("Close", "关闭"))) { listOpen = false; }
            GUILayout.EndHorizontal();
            L.DrawNote();
            GUI.DragWindow();
        }

        // One row per alarm: its on-off tick box, its line, and its buttons. The remove waits until the
        // loop is done, as the list cannot change while it is being walked.
        internal static Vector2 DrawAlarmRows(Vector2 scroll, float height)
        {
            // The scroll position goes in and out, so each caller keeps its own.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(height));
            if (AlarmManager.Alarms.Count == 0)
            {
                GUILayout.Label(L.T("No alarms yet. Open the Dashboard, click a production or storage chart's menu " +
                    "button, and choose \"Add alarm...\".",
                    "还没有警报。打开仪表盘，点击生产或仓储图表的菜单按钮，选择“添加警报……”。"), GameSkin.DimLabel);
            }

            // Only one alarm is removed per frame; if several Delete buttons were hit, the last
            // one wins.
            AlarmDefinition removing = null;
            foreach (AlarmDefinition a in AlarmManager.Alarms)
            {
                GUILayout.BeginHorizontal();
                // Switching an alarm on or off resets only its timers.
                bool enabled = GameSkin.Toggle(a.enabled, "");
                if (enabled != a.enabled)
                {
                    a.enabled = enabled;
                    a.ResetRuntimeTimersOnly();
                }

                GUILayout.Label("[" + Metrics.StateName(a.state) + "] " + AlarmManager.Describe(a) + " - now " +
                                AlarmManager.FormatValue(a, a.lastValue),
                    wrapLabel, GUILayout.ExpandWidth(true));
                // Snooze is offered for a raised alarm and Unsnooze for a snoozed one, each at
                // most once per row.
                if (a.IsRaised && GUILayout.Button(L.T("Snooze", "暂停"), GUILayout.Width(ButtonWidth(GUI.skin.button, L.T("Snooze", "暂停")))))
                {
                    AlarmManager.Snooze(a, a.snoozeMinutes);
                }
                if (a.state == AlarmState.Snoozed && GUILayout.Button(L.T("Unsnooze", "取消暂停"), GUILayout.Width(ButtonWidth(GUI.skin.button, L.T("Unsnooze", "取消暂停")))))
                {
                    AlarmManager.Unsnooze(a);
                }
                if (GUILayout.Button(L.T("Edit", "编辑"), GUILayout.Width(ButtonWidth(GUI.skin.button, L.T("Edit", "编辑")))))
                {
                    // Edit opens the editor on the alarm's chart; if the chart no longer exists,
                    // nothing happens.
                    StatPlan plan = AlarmManager.ResolvePlan(GameMain.data, a);
                    if (plan != null) { OpenEditor(plan); }
                }
                if (GUILayout.Button(L.T("Delete", "删除"), GUILayout.Width(ButtonWidth(GUI.skin.button, L.T("Delete", "删除")))))
                {
                    removing = a;
                }
                GUILayout.EndHorizontal();
            }
            if (removing != null)
            {
                // The editor closes first without discarding, so it does not keep drawing an alarm
                // that is about to be removed.
                if (editing == removing) { CloseEditor(false); }
                AlarmManager.Remove(removing);
            }
            GUILayout.EndScrollView();
            return scroll;
        }
    }
}
