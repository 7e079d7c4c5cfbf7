/*
 * Rewrites English UI strings for display: dates, clocks, tile readouts, sample widget captions,
 * broken markup tags and known bad phrases are turned into fixed forms using anchored regexes and
 * an ordered phrase table. TextUtilities supplies the shared helpers: stripping the redirect
 * marker character, normalizing labels for comparison, whole-word matching, joining, truncating
 * and unescaping fields. TooltipComposer builds tooltips by running each source string through the
 * marker strip and CleanUiText, dropping sections that normalize to the same text, and capping the
 * joined result. IsCorruptedCacheLine reuses the same broken-tag and timestamp patterns to flag
 * bad cache entries. The classes hold no mutable state, only readonly regexes and the phrase
 * table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RALNONO.ContextualEnglish
{
    internal static class TextCleaner
    {
        /// <summary>
        /// Anchored to the whole trimmed string, so any prefix or suffix text makes it fail; groups
        /// are day number, month word, year number and the weekday remainder.
        /// </summary>
        private static readonly Regex WorldDateRegex = new Regex(
            @"^Day\s+(\d+),\s*([A-Za-z]+),\s*Year\s+(\d+),\s*(.+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Fallback shape such as "Xyz Era, the 3rd year", giving group 1 "Xyz" and group 2 "3";
        /// the ordinal suffix is matched but not captured.
        /// </summary>
        private static readonly Regex EraYearRegex = new Regex(
            @"^([A-Za-z]+)\s+Era,\s*the\s+(\d+)(?:st|nd|rd|th)\s+year$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Separators may be commas or spaces. Example "Day 5, 14:30, Dusk" gives day "5", time
        /// "14:30" and phase "Dusk". The phase group is optional and may carry its own parentheses.
        /// </summary>
        private static readonly Regex SectClockRegex = new Regex(
            @"^Day\s+(\d+)[,\s]+(\d{1,2}:\d{2})(?:[,\s]+(\(?[^)]+\)?))?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Case-sensitive and only fires when "(" directly touches a sign or digit; the "$1 ($2"
        /// replacement inserts one space, so "Cold(-5" becomes "Cold (-5".
        /// </summary>
        private static readonly Regex TightTempParenRegex = new Regex(
            @"\b(Freezing|Cold|Chilly|Cool|Comfortable|Pleasant|Warm|Hot|Scorching|Severe\s+Cold|Extreme\s+Heat)\(([-\d\+])",
            RegexOptions.Compiled);
        /// <summary>
        /// The lookahead leaves the following "[" or letter in place while the colon and any
        /// whitespace are replaced by "Hotkey: ", so "Hotkey:[F]" and "Hotkey:   F" both end with
        /// exactly one space.
        /// </summary>
        private static readonly Regex TightHotkeyColonRegex = new Regex(
            @"Hotkey:\s*(?=\[|[A-Za-z0-9])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches the whole string only: a fixed prefix or "Item", then digits and nothing else;
        /// group 1 is the number.
        /// </summary>
        private static readonly Regex SampleItemSlotRegex = new Regex(
            @"^(?:\u7269\u54c1|Item\s*)(\d+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Tolerates spaces and an escaped "\=" inside the tag; group 1 keeps the size number for
        /// the "[size=$1]" replacement.
        /// </summary>
        private static readonly Regex BrokenSizeOpenRegex = new Regex(
            @"\[\s*tele\s*\\?=\s*(\d+)\s*\]",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex BrokenSizeCloseRegex = new Regex(
            @"\[/t\]",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// A HH:MM:SS stamp run straight into "Mods:"; used both to rewrite text in CleanUiText and
        /// to flag cache values in IsCorruptedCacheLine.
        /// </summary>
        private static readonly Regex EatenTimestampModsRegex = new Regex(
            @"(\d{2}:\d{2}:\d{2})\s*Mods:\s*",
            RegexOptions.Compiled);

        /// <summary>
        /// Applied in array order, case-insensitively, each replacing every occurrence. Order
        /// matters: "A craft Skills upgrading" must run before "Skills upgrading", or the shorter
        /// entry would rewrite part of it first and the longer one would never match.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] PhraseCleanups = new[]
        {
            new KeyValuePair<string, string>("Example Mod (Example Mod)", "Example Mod"),
            new KeyValuePair<string, string>("Demonstration Mod (Example Mod)", "Example Mod"),
            new KeyValuePair<string, string>("v1.00By:GSQ", "v1.00 (by GSQ)"),
            new KeyValuePair<string, string>("v1.00 \nBy:GSQ", "v1.00 (by GSQ)"),
            new KeyValuePair<string, string>("Arr.(Breathing Arrangement)", "Breathing Schedule"),
            new KeyValuePair<string, string>("Material-type materials", "Raw Materials"),
            new KeyValuePair<string, string>("]A craft[/color]", "]Artisan[/color]"),
            new KeyValuePair<string, string>("Danker", "Alchemy & Crafting"),
            new KeyValuePair<string, string>("A craft Skills upgrading", "Artisan skill increased"),
            new KeyValuePair<string, string>("Skills upgrading", "skill increased"),
            new KeyValuePair<string, string>("substantial upgrading", "greatly increased"),
            new KeyValuePair<string, string>("Initial material addition", "Adds bonus starting"),
            new KeyValuePair<string, string>("Demonstration experience.", "Example Background."),
            new KeyValuePair<string, string>("Qian sword machine", "Immortal Sword Art"),
            new KeyValuePair<string, string>("clean up all garbage and ashes in the full picture", "clear all debris and ash across the map"),
            new KeyValuePair<string, string>("clears the Map-Wide ashes", "clears all ash across the map"),
        };

        /// <summary>
        /// Turns terse world-date counters into HUD readouts, for example
        /// "Day 33, Feb, Year 1, Mon" -> "Feb 33, Yr 1 | Mon".
        /// </summary>
        internal static string FormatHudWorldDate(string raw)
        {
            // Null and empty come back unchanged, null included.
            if (string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            // The marker is stripped only for matching; a formatted result carries no marker,
            // while unmatched input is returned as raw with its marker.
            string clean = TextUtilities.StripRedirectedMarker(raw).Trim();
            Match m = WorldDateRegex.Match(clean);
            if (m.Success)
            {
                string day = m.Groups[1].Value;
                string month = m.Groups[2].Value;
                string year = m.Groups[3].Value;
                string weekday = m.Groups[4].Value.Trim();
                return month + " " + day + ", Yr " + year + " | " + weekday;
            }

            // Era fallback: "Xyz Era, the 3rd year" becomes "Xyz Yr 3".
            Match era = EraYearRegex.Match(clean);
            if (era.Success)
            {
                return era.Groups[1].Value + " Yr " + era.Groups[2].Value;
            }

            return raw;
        }

        internal static string FormatHudSectClock(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            string clean = TextUtilities.StripRedirectedMarker(raw).Trim();
            // Text already in the output form is returned as is; it would not match the regex
            // anyway, because the regex requires "Day" at the start.
            if (clean.StartsWith("Sect Day ", StringComparison.Ordinal))
            {
                return raw;
            }

            Match m = SectClockRegex.Match(clean);
            if (m.Success)
            {
                string day = m.Groups[1].Value;
                string time = m.Groups[2].Value;
                // A bare phase gets wrapped in parentheses, so "Day 5, 14:30, Dusk" becomes "Sect
                // Day 5 | 14:30 (Dusk)"; without a phase the result ends after the time.
                string phase = m.Groups[3].Success ? m.Groups[3].Value.Trim() : string.Empty;
                if (phase.Length > 0)
                {
                    if (!phase.StartsWith("(", StringComparison.Ordinal))
                    {
                        phase = "(" + phase + ")";
                    }

                    return "Sect Day " + day + " | " + time + " " + phase;
                }

                return "Sect Day " + day + " | " + time;
            }

            return raw;
        }

        internal static string FormatHudTileReadout(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            // Unlike the date and clock formatters, this one remembers the marker and appends it
            // again at the end of whatever it returns.
            string marker = raw.IndexOf(TextUtilities.RedirectedMarker) >= 0
                ? TextUtilities.RedirectedMarker.ToString()
                : string.Empty;
            // CRLF is normalized first so splitting on '\n' leaves no stray '\r' on lines.
            string clean = TextUtilities.StripRedirectedMarker(raw).Replace("\r\n", "\n");
            clean = TightTempParenRegex.Replace(clean, "$1 ($2");

            string[] earlyLines = clean.Split('\n');
            if (earlyLines.Length >= 2)
            {
                string first = earlyLines[0].Trim();
                string second = earlyLines[1].Trim();
                // When the second line is longer and ends with the first line, ignoring case, the
                // first line is a repeated header and is dropped. Example "Grass\nWild Grass\n..."
                // keeps "Wild Grass\n...". Only the first two lines are compared, and the kept
                // lines are not trimmed.
                if (first.Length > 0
                    && second.Length > first.Length
                    && second.EndsWith(first, StringComparison.OrdinalIgnoreCase))
                {
                    List<string> tail = new List<string>(earlyLines.Length - 1);
                    for (int i = 1; i < earlyLines.Length; i++)
                    {
                        tail.Add(earlyLines[i]);
                    }

                    clean = string.Join("\n", tail.ToArray());
                }
            }
            return clean + marker;
        }

        internal static string RewriteSampleWindowText(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            // Comparisons use the stripped, trimmed text, so whitespace-only input returns raw.
            string clean = TextUtilities.StripRedirectedMarker(raw).Trim();
            if (clean.Length == 0)
            {
                return raw;
            }

            // Each known sample caption is listed both in its source-language form and in a
            // literal English form, and each maps to one fixed English caption. A recognized
            // caption loses the marker.
            if (clean.Equals("这是一个Label", StringComparison.Ordinal)
                || clean.Equals("这是一个标签", StringComparison.Ordinal)
                || clean.Equals("This is a Label", StringComparison.OrdinalIgnoreCase))
            {
                return "Standard Caption Sample";
            }

            // Substring test rather than equality, so any text containing either phrase is
            // replaced whole.
            if (clean.IndexOf("这也是一个", StringComparison.Ordinal) >= 0
                || clean.IndexOf("This is also a ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Rich-Text [color=#D93829]Highlight[/color] Sample";
            }

            if (clean.Equals("啊啊啊", StringComparison.Ordinal)
                || clean.Equals("Ahhh", StringComparison.OrdinalIgnoreCase))
            {
                return "Toggle Option";
            }

            // The first variant mixes ASCII with other characters, so it is compared ignoring
            // case.
            if (clean.Equals("输enter框", StringComparison.OrdinalIgnoreCase)
                || clean.Equals("输入框", StringComparison.Ordinal)
                || clean.Equals("Input Box", StringComparison.OrdinalIgnoreCase))
            {
                return "Type here...";
            }

            if (clean.Equals("RPG测试", StringComparison.Ordinal)
                || clean.Equals("RPG Test", StringComparison.OrdinalIgnoreCase))
            {
                return "RPG Map Demo";
            }

            if (clean.Equals("窗口测试", StringComparison.Ordinal)
                || clean.Equals("Window Test", StringComparison.OrdinalIgnoreCase))
            {
                return "SDK Window Demo";
            }

            // Example "Item 3" or "Item3" becomes "Slot 3".
            Match itemSlot = SampleItemSlotRegex.Match(clean);
            if (itemSlot.Success)
            {
                return "Slot " + itemSlot.Groups[1].Value;
            }

            return raw;
        }

        internal static string CleanUiText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // The marker is removed before cleaning and put back by RestoreMarker on every path
            // that returns cleaned text.
            bool hadRedirectedMarker = text.IndexOf(TextUtilities.RedirectedMarker) >= 0;
            string input = hadRedirectedMarker ? TextUtilities.StripRedirectedMarker(text) : text;
            string trimmedShort = input.Trim();
            if (trimmedShort.Length == 0)
            {
                return text;
            }

            // Exact, case-sensitive matches on the trimmed text replace a short label whole, so
            // surrounding whitespace is dropped from the result.
            if (trimmedShort.Equals("Aim", StringComparison.Ordinal))
            {
                return RestoreMarker("Routine", hadRedirectedMarker);
            }

            if (trimmedShort.Equals("Arr.", StringComparison.Ordinal))
            {
                return RestoreMarker("Breathing", hadRedirectedMarker);
            }

            if (trimmedShort.Equals("Can be accessed by", StringComparison.Ordinal))
            {
                return RestoreMarker("Access", hadRedirectedMarker);
            }

            if (trimmedShort.Equals("Test Quests", StringComparison.Ordinal))
            {
                return RestoreMarker("Objectives", hadRedirectedMarker);
            }

            // Cheap IndexOf guards skip the regex when its literal part is absent; the guards
            // ignore case to match the IgnoreCase regexes.
            if (input.IndexOf("tele", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                input = BrokenSizeOpenRegex.Replace(input, "[size=$1]");
            }

            if (input.IndexOf("[/t]", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                input = BrokenSizeCloseRegex.Replace(input, "[/size]");
            }

            if (input.IndexOf("Mods:", StringComparison.Ordinal) >= 0)
            {
                // Example "12:00:01 Mods: A" becomes "12:00:01\nMods:\nA"; the trailing \s* in the
                // pattern eats the spaces after the colon.
                input = EatenTimestampModsRegex.Replace(input, "$1\nMods:\n");
            }

            if (input.IndexOf('(') >= 0)
            {
                input = TightTempParenRegex.Replace(input, "$1 ($2");
                // Only text holding "(" can match the temperature pattern, and the "Act\n(Hotkey:"
                // prefix itself holds one. Substring(4) removes exactly "Act\n" and keeps the
                // hotkey line.
                if (input.StartsWith("Act\n(Hotkey:", StringComparison.Ordinal))
                {
                    input = "Actions\n" + input.Substring(4);
                }
            }

            if (input.IndexOf("Hotkey:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Runs after the "Actions" rewrite, so the hotkey line it keeps is spaced as well.
                input = TightHotkeyColonRegex.Replace(input, "Hotkey: ");
            }

            string cleaned = input;
            // Each entry works on the output of the ones before it, so one replacement can feed a
            // later entry.
            for (int i = 0; i < PhraseCleanups.Length; i++)
            {
                string search = PhraseCleanups[i].Key;
                if (cleaned.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    cleaned = ReplaceIgnoreCase(cleaned, search, PhraseCleanups[i].Value);
                }
            }

            return RestoreMarker(cleaned, hadRedirectedMarker);
        }

        internal static bool IsCorruptedCacheLine(string key, string val)
        {
            // Empty keys or values are never flagged.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(val))
            {
                return false;
            }

            // A value identical to its key that still holds characters from the ContainsHan ranges
            // is flagged.
            if (string.Equals(key, val, StringComparison.Ordinal)
                && TextUtilities.ContainsHan(val))
            {
                return true;
            }

            // Broken size tags and the listed bad tokens mark the value; "Danker" is also
            // rewritten by the PhraseCleanups table.
            if (val.IndexOf("[tele", StringComparison.OrdinalIgnoreCase) >= 0
                || val.IndexOf("[/t]", StringComparison.OrdinalIgnoreCase) >= 0
                || val.IndexOf("unicondiment", StringComparison.OrdinalIgnoreCase) >= 0
                || val.IndexOf("unipocoff", StringComparison.OrdinalIgnoreCase) >= 0
                || val.IndexOf("Danker", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // These compare the literal two-character sequence backslash-n, not a newline: the key
            // has one and the value has none.
            if (key.IndexOf("\\n", StringComparison.Ordinal) >= 0
                && val.IndexOf("\\n", StringComparison.Ordinal) < 0)
            {
                return true;
            }

            if (EatenTimestampModsRegex.IsMatch(val))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces every non-overlapping match from left to right, ignoring case. Each search
        /// resumes after the text just replaced, so inserted text is never rescanned. Example:
        /// "aXa" with "a" replaced by "bb" gives "bbXbb".
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string search, string replacement)
        {
            int index = input.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return input;
            }

            StringBuilder builder = new StringBuilder(input.Length + 16);
            int cursor = 0;
            while (index >= 0)
            {
                builder.Append(input, cursor, index - cursor);
                builder.Append(replacement);
                cursor = index + search.Length;
                index = input.IndexOf(search, cursor, StringComparison.OrdinalIgnoreCase);
            }

            // Copies the tail after the last match.
            builder.Append(input, cursor, input.Length - cursor);
            return builder.ToString();
        }

        /// <summary>
        /// Adds the marker at the end only when the input had one and the result lacks it; an empty
        /// result stays empty.
        /// </summary>
        private static string RestoreMarker(string s, bool hadMarker)
        {
            if (!hadMarker || string.IsNullOrEmpty(s))
            {
                return s;
            }

            return s.IndexOf(TextUtilities.RedirectedMarker) >= 0 ? s : s + TextUtilities.RedirectedMarker;
        }
    }

    internal static class TextUtilities
    {
        internal const char RedirectedMarker = '\u180E';
        private static readonly Regex HtmlTag = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        /// <summary>
        /// Removes opening or closing bracket tags of the listed names with any attributes, such as
        /// "[color=...]" or "[/b]", ignoring case.
        /// </summary>
        private static readonly Regex FairyTag = new Regex(@"\[/?(?:color|url|img|b|i|u|sup|sub|size|font|align)[^\]]*\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Null and empty both return an empty string, never null. TextCleaner's formatters rely on
        /// this when they trim the result.
        /// </summary>
        internal static string StripRedirectedMarker(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.IndexOf(RedirectedMarker) >= 0
                ? value.Replace(RedirectedMarker.ToString(), string.Empty)
                : value;
        }

        /// <summary>
        /// Strips the marker, angle-bracket tags and bracket tags, then collapses each whitespace
        /// run to one space and trims. Example "  [b]Iron  Sword[/b]\n" gives "Iron Sword".
        /// Equivalent compares these forms.
        /// </summary>
        internal static string NormalizeLabel(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string withoutMarker = StripRedirectedMarker(value);
            string withoutHtml = HtmlTag.Replace(withoutMarker, string.Empty);
            string withoutFairyTags = FairyTag.Replace(withoutHtml, string.Empty);
            return Whitespace.Replace(withoutFairyTags, " ").Trim();
        }

        /// <summary>
        /// Scans the UTF-16 chars one by one and returns true at the first char inside either
        /// checked range.
        /// </summary>
        internal static bool ContainsHan(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= '\u3400' && c <= '\u9FFF') || (c >= '\uF900' && c <= '\uFAFF'))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An alias holding Han characters uses a plain ordinal substring test with no boundary
        /// rule. Any other alias must match case-insensitively with non-word ASCII chars or a
        /// string edge on both sides. Example: "Iron" in "Ironwood" fails because of the 'w', but
        /// "Cast Iron" matches.
        /// </summary>
        internal static bool ContainsWholeTerm(string haystack, string alias)
        {
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(alias))
            {
                return false;
            }

            if (ContainsHan(alias))
            {
                return haystack.IndexOf(alias, StringComparison.Ordinal) >= 0;
            }

            int idx = 0;
            while (idx <= haystack.Length - alias.Length)
            {
                int found = haystack.IndexOf(alias, idx, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }

                bool leftOk = found == 0 || !IsAsciiWordChar(haystack[found - 1]);
                int after = found + alias.Length;
                bool rightOk = after >= haystack.Length || !IsAsciiWordChar(haystack[after]);
                if (leftOk && rightOk)
                {
                    return true;
                }

                // Moves one char past the last hit so that overlapping later hits are still tried.
                idx = found + 1;
            }

            return false;
        }

        /// <summary>
        /// Only ASCII letters, digits and underscore count, so accented letters act as boundaries.
        /// </summary>
        private static bool IsAsciiWordChar(char c)
        {
            return (c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9')
                || c == '_';
        }

        /// <summary>
        /// If either string contains the other, ignoring case, the containing one is returned;
        /// otherwise they are joined with a space. An empty first with a null second gives "".
        /// </summary>
        internal static string JoinDistinct(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
            {
                return second ?? string.Empty;
            }

            if (string.IsNullOrEmpty(second))
            {
                return first;
            }

            if (first.IndexOf(second, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return first;
            }

            if (second.IndexOf(first, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return second;
            }

            return first + " " + second;
        }

        internal static string Limit(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximum)
            {
                return value;
            }

            // Keeps maximum - 3 chars, trims trailing whitespace and adds "...", so the result is
            // at most maximum long. Example: maximum 10 with "abcdefghijkl" gives "abcdefg...". If
            // maximum is below 3 and the value is longer, Substring throws.
            return value.Substring(0, maximum - 3).TrimEnd() + "...";
        }

        /// <summary>
        /// A backslash escapes the next char: n gives a newline, t gives a tab, and any other char,
        /// including a second backslash, is kept literally. A lone trailing backslash is kept, and
        /// null becomes "".
        /// </summary>
        internal static string UnescapeField(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(value.Length);
            bool escaping = false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (escaping)
                {
                    if (ch == 'n')
                    {
                        builder.Append('\n');
                    }
                    else if (ch == 't')
                    {
                        builder.Append('\t');
                    }
                    else
                    {
                        builder.Append(ch);
                    }

                    escaping = false;
                    continue;
                }

                if (ch == '\\')
                {
                    escaping = true;
                    continue;
                }

                builder.Append(ch);
            }

            if (escaping)
            {
                builder.Append('\\');
            }

            return builder.ToString();
        }
    }

    internal static class TooltipComposer
    {
        /// <summary>
        /// Cap applied through Limit to the final joined tooltip.
        /// </summary>
        internal const int MaxTooltipLength = 1100;

        internal const string HeaderColorOpen = "[color=#F3D37A]";
        internal const string LoreTagRich = "[color=#8FD4BE]Lore:[/color] ";
        internal const string MetaColorOpen = "[color=#9AA5B4]";
        internal const string ColorClose = "[/color]";

        /// <summary>
        /// Every input except originalChinese is stripped and cleaned; originalChinese is only
        /// stripped. Sections are joined by blank lines in a fixed order: label, purpose, game
        /// tooltip, lore, original, note.
        /// </summary>
        internal static string Compose(string label, string purpose, string originalChinese, string gameTooltip, string cultureNote, bool generic, bool richText = true)
        {
            List<string> parts = new List<string>();
            string cleanLabel = TextCleaner.CleanUiText(TextUtilities.StripRedirectedMarker(label));
            string cleanPurpose = TextCleaner.CleanUiText(TextUtilities.StripRedirectedMarker(purpose));
            string cleanGameTooltip = TextCleaner.CleanUiText(TextUtilities.StripRedirectedMarker(gameTooltip));
            string raw = TextUtilities.StripRedirectedMarker(originalChinese);
            string culture = TextCleaner.CleanUiText(TextUtilities.StripRedirectedMarker(cultureNote));
            // Mirrors the conditions of the sections below, so the label gets the header color
            // only when at least one more section follows. Equivalent returns false for empty
            // text, so an empty purpose never hides the game tooltip.
            bool helpfulContext = (!string.IsNullOrEmpty(cleanPurpose) && !Equivalent(cleanLabel, cleanPurpose))
                || (!string.IsNullOrEmpty(cleanGameTooltip) && !Equivalent(cleanPurpose, cleanGameTooltip) && !Equivalent(cleanLabel, cleanGameTooltip))
                || !string.IsNullOrEmpty(culture)
                || !string.IsNullOrEmpty(raw)
                || generic;
            if (!string.IsNullOrEmpty(cleanLabel))
            {
                parts.Add(richText && helpfulContext ? HeaderColorOpen + cleanLabel + ColorClose : cleanLabel);
            }

            if (!string.IsNullOrEmpty(cleanPurpose) && !Equivalent(cleanLabel, cleanPurpose))
            {
                parts.Add(cleanPurpose);
            }

            if (!string.IsNullOrEmpty(cleanGameTooltip) && !Equivalent(cleanPurpose, cleanGameTooltip) && !Equivalent(cleanLabel, cleanGameTooltip))
            {
                parts.Add(cleanGameTooltip);
            }

            if (!string.IsNullOrEmpty(culture))
            {
                parts.Add((richText ? LoreTagRich : "Lore: ") + culture);
            }

            if (!string.IsNullOrEmpty(raw))
            {
                // In rich mode the original text is wrapped in the muted meta color.
                parts.Add(richText ? MetaColorOpen + "Original: " + raw + ColorClose : "Original: " + raw);
            }

            if (generic)
            {
                parts.Add(richText ? MetaColorOpen + "Note: generic fallback control." + ColorClose : "Note: generic fallback control.");
            }

            // Truncation covers the whole joined text, so the last sections are cut first.
            return TextUtilities.Limit(string.Join("\n\n", parts.ToArray()), MaxTooltipLength);
        }

        internal static string ComposeNativeTooltipWithGlossary(string nativeTooltip, string cultureNote, bool richText = true)
        {
            string native = TextCleaner.CleanUiText(TextUtilities.StripRedirectedMarker(nativeTooltip));
            string note = TextCleaner.CleanUiText(TextUtilities.StripRedirectedMarker(cultureNote));
            if (string.IsNullOrEmpty(native) || string.IsNullOrEmpty(note))
            {
                // If either part cleans to empty, the untouched nativeTooltip is returned, marker
                // included.
                return nativeTooltip;
            }

            if (native.IndexOf("Lore:", StringComparison.OrdinalIgnoreCase) >= 0
                || native.IndexOf("Cultivation context:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // If a lore or context section is already present, the cleaned native text is
                // returned without a second note, so repeated calls do not stack notes.
                return native;
            }

            string loreTag = richText ? "\n\n" + LoreTagRich : "\n\nLore: ";
            return TextUtilities.Limit(native + loreTag + note, MaxTooltipLength);
        }

        /// <summary>
        /// Empty or null text is never equivalent. Otherwise the normalized forms are compared
        /// ignoring case, so "[b]Iron Sword[/b]" equals "iron  sword".
        /// </summary>
        private static bool Equivalent(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return false;
            }

            return TextUtilities.NormalizeLabel(left).Equals(
                TextUtilities.NormalizeLabel(right),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
