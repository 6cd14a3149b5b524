using System;
using System.Collections.Generic;
using UnityEngine;

namespace DashboardAlarms
{
    // The IMGUI skin for the alarm windows: a copy of the game's skin with
    // hand-drawn textures for windows, buttons, fields, checkboxes and scrollbars.
    internal static class GameSkin
    {
        // Palette shared by every alarm window.
        public static readonly Color Text = new Color(0.86f, 0.92f, 0.96f);
        public static readonly Color TextDim = new Color(0.62f, 0.70f, 0.76f);
        public static readonly Color Accent = new Color(0.38f, 0.84f, 1f);
        private static readonly Color Panel = new Color(0.06f, 0.11f, 0.16f, 0.94f);
        private static readonly Color TitleBand = new Color(0.11f, 0.19f, 0.26f, 0.97f);
        private static readonly Color Edge = new Color(0.38f, 0.84f, 1f, 0.35f);
        private static readonly Color ButtonFill = new Color(0.16f, 0.25f, 0.33f, 0.95f);
        private static readonly Color ButtonHover = new Color(0.22f, 0.35f, 0.45f, 0.98f);
        private static readonly Color ButtonPressed = new Color(0.12f, 0.42f, 0.56f, 1f);
        private static readonly Color SelectedFill = new Color(0.14f, 0.50f, 0.68f, 1f);
        private static readonly Color FieldFill = new Color(0.03f, 0.07f, 0.10f, 0.95f);
        private static readonly Color FieldEdge = new Color(0.30f, 0.40f, 0.48f);

        public static GUIStyle SelectedButton { get; private set; }
        public static GUIStyle Check { get; private set; }
        // Smaller, dimmer, wrapping text for tables and action rows.
        public static GUIStyle DimLabel { get; private set; }
        public static GUIStyle Header { get; private set; }
        public static Texture2D CheckOn { get; private set; }
        public static Texture2D CheckOff { get; private set; }
        // Bordered banner texture: white fill with a light red edge.
        public static Texture2D BannerFill { get; private set; }
        // Banner text: wrapping alarm lines, a bold title, and dimmer italic lines for snoozed alarms.
        public static GUIStyle BannerLine { get; private set; }
        public static GUIStyle BannerTitle { get; private set; }
        public static GUIStyle BannerSnoozed { get; private set; }
        // The banner's panel: the window fill, its edge lit in the accent colour or dim.
        private static GUIStyle bannerLit;
        private static GUIStyle bannerDim;

        private static GUISkin skin;
        // Every texture this skin creates.
        private static readonly List<Texture2D> textures = new List<Texture2D>();

        public static Font GameFont { get; private set; }

        /// <summary>
        /// Built lazily on first read. Build copies GUI.skin, which Unity only allows inside OnGUI,
        /// so the first read has to come from an OnGUI call.
        /// </summary>
        public static GUISkin Skin
        {
            get
            {
                if (skin == null) Build();
                return skin;
            }
        }

        private static void Build()
        {
            // Copy the game's skin so labels, windows and scrollbars stay native.
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            // The copy is marked HideAndDontSave so scene loads and asset unloading leave it alone
            // while the skin is cached.
            skin.hideFlags = HideFlags.HideAndDontSave;

            GameFont = FindGameFont();
            // With no game font found, the skin keeps the font it copied.
            if (GameFont != null) skin.font = GameFont;
            skin.settings.cursorColor = Accent;
            skin.settings.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.35f);

            // Window: a dark panel with a title band and a cyan hairline border.
            GUIStyle window = skin.window;
            // 16x40 texture: rows 0–25 are the title band, row 26 is the accent line under it, and
            // the rest is the panel.
            Texture2D panelTex = Make(16, 40, (x, top, w, h) =>
                Edge1(x, top, w, h) ? Edge
                : top == 26 ? new Color(Accent.r, Accent.g, Accent.b, 0.7f)
                : top < 26 ? TitleBand : Panel);
            SetAll(window, panelTex, Accent);
            // The top 28 rows (0–27) hold the band and its accent line, so only rows 28–37 stretch
            // when the window grows.
            window.border = new RectOffset(2, 2, 28, 2);      // rigid rim, so no slicing lines
            window.padding = new RectOffset(12, 12, 36, 12);
            // The 36-point top padding starts controls below the band, and the -30 offset lifts
            // the title text back up into it.
            window.contentOffset = new Vector2(0f, -30f);
            window.alignment = TextAnchor.UpperCenter;
            window.fontSize = 15;
            window.fontStyle = FontStyle.Bold;

            // Labels: keep the game's font, restyle size and colour.
            skin.label.normal.textColor = Text;
            skin.label.fontSize = 14;
            // Copied after the label is restyled, so DimLabel and Header inherit the game font and
            // then override size and colour.
            DimLabel = new GUIStyle(skin.label)
            {
                wordWrap = true,
                fontSize = 13,
            };
            DimLabel.normal.textColor = TextDim;
            Header = new GUIStyle(skin.label)
            {
                fontStyle = FontStyle.Bold,
                fontSize = 14,
                margin = new RectOffset(4, 4, 6, 2),
            };
            Header.normal.textColor = Accent;
            BannerLine = new GUIStyle(skin.label) { wordWrap = true };
            BannerTitle = new GUIStyle(BannerLine) { fontStyle = FontStyle.Bold, fontSize = 15 };
            BannerTitle.normal.textColor = Accent;
            BannerSnoozed = new GUIStyle(BannerLine) { fontStyle = FontStyle.Italic };
            BannerSnoozed.normal.textColor = TextDim;

            // Buttons: dark navy fill, cyan border, light text; pressed glows cyan.
            GUIStyle button = skin.button;
            button.normal.background = Boxed(ButtonFill, Edge);
            button.hover.background = Boxed(ButtonHover, new Color(Accent.r, Accent.g, Accent.b, 0.7f));
            button.active.background = Boxed(ButtonPressed, Accent);
            // The on* and focused states reuse the plain textures, so a focused or "on" button
            // looks like an ordinary one.
            button.focused.background = button.normal.background;
            button.onNormal.background = button.normal.background;
            button.onHover.background = button.hover.background;
            button.onActive.background = button.active.background;
            button.normal.textColor = Text;
            button.hover.textColor = Color.white;
            button.active.textColor = Color.white;
            button.focused.textColor = Text;
            button.onNormal.textColor = Text;
            button.onHover.textColor = Color.white;
            button.onActive.textColor = Color.white;
            button.border = new RectOffset(2, 2, 2, 2);
            button.padding = new RectOffset(10, 10, 5, 5);
            button.fontSize = 14;
            button.alignment = TextAnchor.MiddleCenter;

            // Copied after the button is fully set up, so it keeps border, padding, size and
            // alignment; only fills, text colour and bold differ.
            SelectedButton = new GUIStyle(button)
            {
                fontStyle = FontStyle.Bold,
            };
            Texture2D selectedTex = Boxed(SelectedFill, Accent);
            SelectedButton.normal.background = selectedTex;
            SelectedButton.hover.background = Boxed(new Color(0.18f, 0.58f, 0.78f), Accent);
            SelectedButton.active.background = selectedTex;
            SelectedButton.normal.textColor = Color.white;
            SelectedButton.hover.textColor = Color.white;

            // Text fields: recessed dark box.
            GUIStyle field = skin.textField;
            Texture2D fieldTex = Boxed(FieldFill, FieldEdge);
            field.normal.background = fieldTex;
            field.hover.background = Boxed(FieldFill, new Color(Accent.r, Accent.g, Accent.b, 0.6f));
            field.focused.background = Boxed(FieldFill, Accent);
            // A text field being clicked looks the same as one that has focus.
            field.active.background = field.focused.background;
            field.onNormal.background = fieldTex;
            field.normal.textColor = Text;
            field.hover.textColor = Text;
            field.focused.textColor = Color.white;
            field.border = new RectOffset(2, 2, 2, 2);
            field.padding = new RectOffset(6, 6, 4, 4);
            field.fontSize = 14;

            // Box: white fill with a light red edge.
            BannerFill = Boxed(Color.white, new Color(1f, 0.55f, 0.5f, 1f));
            // Every state uses the same banner texture, so GUI.Box never changes look on hover or
            // click.
            SetAll(skin.box, BannerFill, Text);
            skin.box.border = new RectOffset(2, 2, 2, 2);
            bannerLit = new GUIStyle(skin.box);
            SetAll(bannerLit, Boxed(Panel, Accent), Text);
            bannerDim = new GUIStyle(skin.box);
            SetAll(bannerDim, Boxed(Panel, Edge), Text);

            // Checkbox images: an accent frame, filled in the middle when on.
            CheckOff = Make(16, 16, (x, top, w, h) => Edge1(x, top, w, h) ? Accent : FieldFill);
            // The inner fill covers x and top 4–11, an 8x8 square centred in the 16x16 frame with
            // a 3-pixel gap inside the 1-pixel rim.
            CheckOn = Make(16, 16, (x, top, w, h) =>
                Edge1(x, top, w, h) ? Accent
                : (x >= 4 && x <= 11 && top >= 4 && top <= 11) ? Accent : FieldFill);
            // Based on the label style, which has no background, so only the checkbox image and
            // text are drawn.
            Check = new GUIStyle(skin.label)
            {
                imagePosition = ImagePosition.ImageLeft,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(0, 4, 3, 3),
            };
            Check.hover.textColor = Color.white;
            // Scrollbar: thin track, recessed thumb, no arrow buttons.
            skin.verticalScrollbar.normal.background = Make(4, 4, (x, top, w, h) => FieldFill);
            skin.verticalScrollbar.fixedWidth = 10f;
            skin.verticalScrollbar.border = new RectOffset(0, 0, 0, 0);
            skin.verticalScrollbarThumb.normal.background = Boxed(ButtonHover, Edge);
            skin.verticalScrollbarThumb.fixedWidth = 10f;
            skin.verticalScrollbarThumb.border = new RectOffset(2, 2, 2, 2);
            // A fixed height of 0 collapses the arrow buttons, leaving only track and thumb.
            skin.verticalScrollbarUpButton.fixedHeight = 0f;
            skin.verticalScrollbarDownButton.fixedHeight = 0f;
            // The scroll view paints over the window - keep it see-through.
            skin.scrollView.normal.background = null;
        }

        // Called from OnGUI, where the skin can be built.
        public static void DrawBannerPanel(Rect rect, bool lit)
        {
            if (Skin == null) return;
            GUI.Box(rect, new GUIContent(""), lit ? bannerLit : bannerDim);
        }

        /// <summary>
        /// Drawn as a button so the whole row is clickable. Returns the flipped value on the frame
        /// of the click and the unchanged value otherwise. A null or empty label shows the image
        /// alone; otherwise two spaces separate it from the image.
        /// </summary>
        public static bool Toggle(bool value, string label, params GUILayoutOption[] options)
        {
            if (GUILayout.Button(new GUIContent(string.IsNullOrEmpty(label) ? "" : "  " + label,
                value ? CheckOn : CheckOff), Check, options))
            {
                return !value;
            }
            return value;
        }

        // Picks the font used by most of the game's UI Text components, so the
        // alarm windows match the rest of the game's interface.
        private static Font FindGameFont()
        {
            try
            {
                if (UIRoot.instance == null) return null;
                var counts = new Dictionary<Font, int>();
                // The true argument also counts Text components on inactive panels.
                foreach (var text in UIRoot.instance.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                    // "Arial" is Unity's built-in fallback font.
                    if (text.font != null && text.font.name != "Arial")
                    {
                        counts.TryGetValue(text.font, out int existing);
                        counts[text.font] = existing + 1;
                    }
                Font best = null;
                int bestCount = 0;
                foreach (var entry in counts)
                {
                    // With a strict ">", a tie goes to whichever font the dictionary yields first.
                    if (entry.Value > bestCount) { best = entry.Key; bestCount = entry.Value; }
                }
                if (best != null) Plugin.Log?.LogInfo($"Alarm windows use the game font '{best.name}'");
                return best;
            }
            catch (Exception e)
            {
                // Any failure falls back to null, which leaves the skin on the copied font.
                Plugin.Log?.LogWarning($"Could not find the game's UI font: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// True only for the outermost one-pixel ring of a w x h texture.
        /// </summary>
        private static bool Edge1(int x, int top, int w, int h) =>
            x == 0 || x == w - 1 || top == 0 || top == h - 1;

        /// <summary>
        /// All eight states get the same texture and text colour, so the style never reacts to
        /// hover, press or focus.
        /// </summary>
        private static void SetAll(GUIStyle s, Texture2D tex, Color text)
        {
            s.normal.background = tex; s.hover.background = tex; s.active.background = tex; s.focused.background = tex;
            s.onNormal.background = tex; s.onHover.background = tex; s.onActive.background = tex; s.onFocused.background = tex;
            s.normal.textColor = text; s.hover.textColor = text; s.active.textColor = text; s.focused.textColor = text;
            s.onNormal.textColor = text; s.onHover.textColor = text; s.onActive.textColor = text; s.onFocused.textColor = text;
        }

        /// <summary>
        /// 8x8 with a 1-pixel edge. The 2-pixel borders set by the callers keep that edge from
        /// stretching.
        /// </summary>
        private static Texture2D Boxed(Color fill, Color edge) => Make(8, 8, (x, top, w, h) => Edge1(x, top, w, h) ? edge : fill);

        // colorAt receives top-down coordinates (top = rows from the top edge) so callers
        // think in screen terms, and the texture is flipped to Unity's bottom-left origin.
        private static Texture2D Make(int w, int h, Func<int, int, int, int, Color> colorAt)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;                 // crisp at any scale
            tex.wrapMode = TextureWrapMode.Clamp;              // keep 9-slice borders on the edges
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[w * h];
            for (int top = 0; top < h; top++)
                for (int x = 0; x < w; x++)
                    pixels[(h - 1 - top) * w + x] = colorAt(x, top, w, h); // top-down -> bottom-left
            tex.SetPixels(pixels);
            // Apply uploads the pixels; without it the texture would not show what SetPixels
            // wrote.
            tex.Apply();
            textures.Add(tex);
            return tex;
        }
    }
}
