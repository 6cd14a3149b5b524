/*
 * Picks interface text for the game's current language. English and Chinese come straight from the
 * two strings passed at each call, and the other six languages come from UTF-8 text resources
 * embedded in the assembly, parsed on first use and cached per language. T accepts either plain
 * strings or interpolated Templates; a Template's literal text, with numbered holes, is the key
 * looked up in the table. A missing entry, or a translation that fails to format, falls back to
 * the English. DrawNote shows a machine-translation notice for the languages that have one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DashboardAlarms
{
    internal static class L
    {
        public enum Lang { English, Chinese, French, German, Japanese, Korean, Spanish, Russian }

        /// <summary>
        /// An id missing from this map reads as English in Current, and so does any exception
        /// thrown while reading the game's locale.
        /// </summary>
        private static readonly Dictionary<int, Lang> ByLcid = new Dictionary<int, Lang>
        {
            { 1033, Lang.English },
            { 2052, Lang.Chinese },
            { 1036, Lang.French },
            { 1031, Lang.German },
            { 1041, Lang.Japanese },
            { 1042, Lang.Korean },
            { 3082, Lang.Spanish },
            { 1049, Lang.Russian },
        };

        public static Lang Current
        {
            get
            {
                try
                {
                    return ByLcid.TryGetValue(Localization.CurrentLanguageLCID, out Lang l) ? l : Lang.English;
                }
                catch { return Lang.English; }
            }
        }

        public static bool Zh => Current == Lang.Chinese;

        // Language codes in Lang order, matching the names of the resource files.
        private static readonly string[] Codes =
            { "en", "zh", "fr", "de", "ja", "ko", "es", "ru" };

        /// <summary>
        /// One parsed table per language, filled lazily by Table under a lock; an empty table is
        /// still stored, so a language whose resources are missing or broken is read only once.
        /// </summary>
        private static readonly Dictionary<Lang, Dictionary<string, string>> tables = new Dictionary<Lang, Dictionary<string, string>>();

        // A string for the active language, falling back to English and never to a
        // key. Current is read once, so the language cannot change between the
        // check and the lookup.
        public static string T(string en, string zh)
        {
            Lang cur = Current;
            switch (cur)
            {
                case Lang.English: return en;
                case Lang.Chinese: return zh;
                // For the six table languages, an absent key returns the English itself, so a
                // caller never shows a raw key.
                default: return Table(cur).TryGetValue(Key(en), out string tr) ? tr : en;
            }
        }

        // A translatable string built from an interpolated string: the literal parts
        // become the format that the resource file keys on, the holes its arguments.
        [System.Runtime.CompilerServices.InterpolatedStringHandler]
        public struct Template
        {
            /// <summary>
            /// The composite format being built, with room for about four characters per hole, such
            /// as {12}.
            /// </summary>
            private readonly System.Text.StringBuilder format;
            private readonly List<object> args;

            public Template(int literalLength, int formattedCount)
            {
                format = new System.Text.StringBuilder(literalLength + formattedCount * 4);
                args = new List<object>(formattedCount);
            }

            /// <summary>
            /// Braces in literal text are doubled so that string.Format later reads them as text,
            /// not holes; "a{b" becomes "a{{b", and the resource key must use the doubled form too.
            /// </summary>
            public void AppendLiteral(string s) => format.Append(s.Replace("{", "{{").Replace("}", "}}"));

            public void AppendFormatted<T>(T value) => AppendFormatted(value, 0, null);
            public void AppendFormatted<T>(T value, string format) => AppendFormatted(value, 0, format);
            public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);
            public void AppendFormatted<T>(T value, int alignment, string format)
            {
                // Each hole becomes a placeholder numbered in arrival order, keeping alignment and
                // format spec, so {x,5:F1} of {y} yields "{0,5:F1} of {1}" with x and y as args.
                this.format.Append('{').Append(args.Count.ToString(CultureInfo.InvariantCulture));
                if (alignment != 0) this.format.Append(',').Append(alignment.ToString(CultureInfo.InvariantCulture));
                if (format != null) this.format.Append(':').Append(format);
                this.format.Append('}');
                args.Add(value);
            }

            /// <summary>
            /// A default Template has a null builder and a null list; these fall back to an empty
            /// format and no arguments.
            /// </summary>
            public string Format => format?.ToString() ?? "";
            public object[] Args => args?.ToArray() ?? new object[0];

            // The English, as it was written.
            public string Text() => string.Format(CultureInfo.CurrentCulture, Format, Args);
        }

        /// <summary>
        /// For the table languages only the English template's format and arguments are used; the
        /// Chinese template is formatted only when Chinese is active.
        /// </summary>
        public static string T(Template en, Template zh)
        {
            Lang cur = Current;
            switch (cur)
            {
                case Lang.English: return en.Text();
                case Lang.Chinese: return zh.Text();
                default:
                    if (Table(cur).TryGetValue(Key(en.Format), out string tr))
                    {
                        // The translation is itself a format string over the English arguments in
                        // their original order; a bad or out-of-range placeholder throws
                        // FormatException and drops to the English below.
                        try { return string.Format(CultureInfo.CurrentCulture, tr, en.Args); }
                        catch (FormatException) { }
                    }
                    return en.Text();
            }
        }

        // A line shown for the languages whose translations were machine-generated.
        public static string Note
        {
            get
            {
                switch (Current)
                {
                    case Lang.Chinese: return "中文由 AI 语言模型生成，尽力而为。";
                    case Lang.French: return "Traduction française générée par un modèle de langage IA, au mieux.";
                    case Lang.German: return "Deutsche Übersetzung von einem KI-Sprachmodell erstellt, nach bestem Bemühen.";
                    case Lang.Japanese: return "日本語は AI 言語モデルによる翻訳です（ベストエフォート）。";
                    case Lang.Korean: return "한국어는 AI 언어 모델이 번역했습니다(최선을 다한 번역).";
                    case Lang.Spanish: return "Traducción al español generada por un modelo de lenguaje de IA, lo mejor posible.";
                    case Lang.Russian: return "Русский перевод сделан языковой моделью ИИ, насколько это возможно.";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// The cached note style and the font size it was built for; -1 means no style has been
        /// built yet.
        /// </summary>
        private static GUIStyle noteStyle; private static int noteFor = -1;

        // The note as a wrapped, italic, gray label a little smaller than the skin's
        // label, but never below 9.
        public static void DrawNote()
        {
            string n = Note; if (n.Length == 0) return;

            // A skin label of 14 gives 11, and a label of 10 gives 9; a skin fontSize of 0 also
            // gives 9.
            int size = Mathf.Max(9, GUI.skin.label.fontSize - 3);
            // The style is rebuilt only when the computed size changes, so it follows the skin
            // without allocating every frame.
            if (noteStyle == null || noteFor != size)
            {
                noteStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    wordWrap = true,
                    fontStyle = FontStyle.Italic
                };
                noteStyle.normal.textColor = new Color(0.72f, 0.72f, 0.72f, 0.85f);
                noteFor = size;
            }
            GUILayout.Label(n, noteStyle);
        }

        /// <summary>
        /// Keys use LF line endings only, so CRLF in source text or a resource file does not change
        /// the lookup.
        /// </summary>
        private static string Key(string en) => en.Replace("\r\n", "\n");

        /// <summary>
        /// Merges every embedded resource whose name ends in .lang.&lt;code&gt;.txt into one table;
        /// a later file in enumeration order overwrites an earlier entry with the same key. If
        /// reading throws partway, whatever was parsed stays and the load is not retried.
        /// </summary>
        private static Dictionary<string, string> Table(Lang l)
        {
            lock (tables)
            {
                if (tables.TryGetValue(l, out var cached)) return cached;
                var t = new Dictionary<string, string>();
                tables[l] = t;   // an asset that fails once must not fail on every read
                try
                {
                    var asm = typeof(L).Assembly;
                    var suffix = ".lang." + Codes[(int)l] + ".txt";
                    foreach (var name in asm.GetManifestResourceNames())
                    {
                        if (!name.EndsWith(suffix, StringComparison.Ordinal)) continue;
                        using var s = asm.GetManifestResourceStream(name);
                        using var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8);
                        Parse(r.ReadToEnd(), t);
                    }
                }
                catch { }
                return t;
            }
        }

        /// <summary>
        /// Reads line pairs: an "en: " line sets the pending key, and the next "tr: " line gives
        /// its translation. A tr line with no pending key is ignored, a second en line replaces the
        /// pending key, and other lines are skipped. For example, "en: Save" then "tr: Speichern"
        /// maps Save to Speichern.
        /// </summary>
        internal static void Parse(string text, Dictionary<string, string> into)
        {
            string en = null;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.StartsWith("en: ", StringComparison.Ordinal)) en = Unescape(line.Substring(4));
                else if (line.StartsWith("tr: ", StringComparison.Ordinal) && en != null)
                {
                    var tr = Unescape(line.Substring(4));
                    if (tr.Length > 0) into[en] = tr;   // leave empties out: they fall back to English
                    // Clearing the key means a second tr line after the same en line is ignored.
                    en = null;
                }
            }
        }

        // Reverse the \n and \t escapes one character at a time: a character after
        // a backslash that is not known passes through as itself.
        private static string Unescape(string s)
        {
            // A string with no backslash is returned as it is, without allocating.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A doubled backslash yields one backslash, \n yields a newline, \q yields just q,
                // and a backslash at the very end fails the bounds check and is kept.
                if (s[i] == '\\' && i + 1 < s.Length)
                    sb.Append(s[++i] switch { 'n' => '\n', 't' => '\t', var c => c });
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
