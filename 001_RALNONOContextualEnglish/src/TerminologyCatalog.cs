/*
 * Loads a tab-separated catalog of Chinese-to-English entries into lookup tables and translates
 * strings with them in widening stages. Load sends each "exact", "template", "surname", "char" and
 * "post" row to its table. It also builds a character trie from all-Han exact keys, files each
 * template into one bucket keyed by the characters at its outer literal ends, and then sorts every
 * bucket by specificity. TryTranslateExact, TryTranslateDeterministicFast and TryTranslateOffline
 * each try the exact paths first, then widen to templates, clause splitting and trie segmentation;
 * the two wider entry points refuse any result that still contains a Han character. Template slots
 * recurse back into single-line translation, and a depth counter bounds the nesting.
 * ApplyPostprocessors is a separate whole-phrase rewrite over English text, and it uses only the
 * "post" table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RALNONO.ContextualEnglish
{
    // Catalog and translation engine: a pure in-memory string->string engine with no IO
    // beyond the catalog file.
    internal sealed class TerminologyCatalog
    {
        /// <summary>
        /// Char-grammar target that marks a character as dropped: TrySegmentHanSpan turns it into
        /// an empty word, so the character is consumed and nothing English is emitted for it.
        /// </summary>
        private const string ElideToken = "__ELIDE__";

        // ---- Data (populated once at load, read-only thereafter) -------------------

        private readonly Dictionary<string, string> _exactTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Post keys are compared case-insensitively, matching the case-insensitive search in
        /// ApplyPostprocessors; exact and surname keys are ordinal.
        /// </summary>
        private readonly Dictionary<string, string> _postprocessors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only one- and two-character keys are ever looked up here, because every lookup passes a
        /// Substring of length 1 or 2.
        /// </summary>
        private readonly Dictionary<string, string> _surnames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by a single character; Load drops "char" rows whose source is not exactly one
        /// character long.
        /// </summary>
        private readonly Dictionary<char, string> _charGrammar = new Dictionary<char, string>();

        /// <summary>
        /// Root of a trie over all-Han exact keys. Children stays null until a key passes through
        /// the node, so a null Children on the root means the trie is empty.
        /// </summary>
        private readonly TrieNode _compoundRoot = new TrieNode();
        /// <summary>
        /// Counts distinct trie keys; a later row that redefines an existing key replaces the
        /// translation without raising the count.
        /// </summary>
        private int _compoundCount;

        // Template indexing: sub-linear matching without scanning every template.
        private readonly Dictionary<int, List<SentenceTemplate>> _byPrefix2 = new Dictionary<int, List<SentenceTemplate>>();
        private readonly Dictionary<char, List<SentenceTemplate>> _byPrefix1 = new Dictionary<char, List<SentenceTemplate>>();
        /// <summary>
        /// The int keys here and in _byPrefix2 pack two characters through PairKey.
        /// </summary>
        private readonly Dictionary<int, List<SentenceTemplate>> _bySuffix2 = new Dictionary<int, List<SentenceTemplate>>();
        private readonly Dictionary<char, List<SentenceTemplate>> _bySuffix1 = new Dictionary<char, List<SentenceTemplate>>();
        /// <summary>
        /// Holds templates whose first and last literals are both empty, i.e. the pattern both
        /// starts and ends with a slot; they are tried last, by a linear scan.
        /// </summary>
        private readonly List<SentenceTemplate> _openTemplates = new List<SentenceTemplate>();
        /// <summary>
        /// Number of templates indexed across all buckets; zero makes TryTranslateTemplate return
        /// at once.
        /// </summary>
        private int _templateCount;

        /// <summary>
        /// These expose the live dictionaries, so a change made through them is seen by every
        /// translation method.
        /// </summary>
        internal IDictionary<string, string> ExactTranslations { get { return _exactTranslations; } }
        internal IDictionary<string, string> Postprocessors { get { return _postprocessors; } }
        internal int CompoundCount { get { return _compoundCount; } }
        internal int TemplateCount { get { return _templateCount; } }
        internal int SurnameCount { get { return _surnames.Count; } }
        internal int CharGrammarCount { get { return _charGrammar.Count; } }

        // ---- Load ------------------------------------------------------------------

        internal static TerminologyCatalog Load(string path)
        {
            // A missing file yields an empty catalog rather than an error; exact lookups then
            // miss, and both TryTranslateTemplate and TryTranslateCompound return false at their
            // first check.
            TerminologyCatalog catalog = new TerminologyCatalog();
            if (!File.Exists(path))
            {
                return catalog;
            }

            foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                // The trimmed copy is only used to skip blank rows and rows starting with '#', so
                // indented comment rows are skipped as well.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // Fields are split from the untrimmed row; anything after the third field is
                // ignored, and rows with fewer than three fields are dropped. For example,
                // "exact<TAB>src<TAB>dst" yields three parts.
                string[] parts = rawLine.Split('\t');
                if (parts.Length < 3)
                {
                    continue;
                }

                string type = parts[0].Trim();
                string source = TextUtilities.UnescapeField(parts[1].Trim());
                string target = TextUtilities.UnescapeField(parts[2].Trim());
                // A row whose source or target is empty after unescaping is dropped, whatever its
                // type.
                if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target))
                {
                    continue;
                }

                if (type.Equals("exact", StringComparison.OrdinalIgnoreCase))
                {
                    // Indexer assignment means a later row with the same source replaces an
                    // earlier one.
                    catalog._exactTranslations[source] = target;
                    // All-Han keys of 2 to 16 characters with a target of at most 64 characters
                    // also go into the trie, so they can be found inside longer Han runs.
                    if (IsCompoundCandidate(source, target))
                    {
                        catalog.AddCompound(source, target);
                    }
                }
                else if (type.Equals("template", StringComparison.OrdinalIgnoreCase))
                {
                    // ParseTemplate returns null for a malformed pattern, and the row is then
                    // silently ignored.
                    SentenceTemplate template = ParseTemplate(source, target);
                    if (template != null)
                    {
                        catalog.IndexTemplate(template);
                    }
                }
                else if (type.Equals("surname", StringComparison.OrdinalIgnoreCase))
                {
                    catalog._surnames[source] = target;
                }
                else if (type.Equals("char", StringComparison.OrdinalIgnoreCase))
                {
                    if (source.Length == 1)
                    {
                        // A later "char" row for the same character overwrites the earlier one.
                        catalog._charGrammar[source[0]] = target;
                    }
                }
                else if (type.Equals("post", StringComparison.OrdinalIgnoreCase))
                {
                    catalog._postprocessors[source] = target;
                }
            }

            // Sorting has to wait until every template is indexed, because TryMatchBucket returns
            // the first match in bucket order.
            catalog.SortAllTemplateBuckets();
            return catalog;
        }

        // ---- Translation entry points ---------------------------------------------

        // Cheap exact-only lookup: the whole line, one outer markup wrapper, the normalized
        // label, and its interior lines.
        internal bool TryTranslateExact(string source, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }

            // The marker is stripped and CRLF or CR turned into '\n' first, so the per-line split
            // further down only needs to handle '\n'.
            string stripped = NormalizeNewlines(TextUtilities.StripRedirectedMarker(source));
            string trimmed = stripped.Trim();
            if (_exactTranslations.TryGetValue(trimmed, out translated))
            {
                return true;
            }

            string openTag;
            string inner;
            string closeTag;
            // A single outer color or font wrapper is peeled off and only the inner text is looked
            // up; the original tags go back verbatim around the English, e.g. "[color=#fff]" +
            // English + "[/color]".
            if (TryUnwrapOuterMarkup(trimmed, out openTag, out inner, out closeTag))
            {
                string innerEn;
                if (_exactTranslations.TryGetValue(inner.Trim(), out innerEn))
                {
                    translated = openTag + innerEn + closeTag;
                    return true;
                }
            }

            // The normalized-label lookup runs only when no color or font markup appears anywhere,
            // and it normalizes the raw source rather than the stripped copy.
            if (trimmed.IndexOf("[color=", StringComparison.OrdinalIgnoreCase) < 0
                && trimmed.IndexOf("<font", StringComparison.OrdinalIgnoreCase) < 0)
            {
                string normalized = TextUtilities.NormalizeLabel(source);
                if (!string.IsNullOrEmpty(normalized) && _exactTranslations.TryGetValue(normalized, out translated))
                {
                    return true;
                }
            }

            // For multi-line text, each line containing Han must map exactly, either whole or
            // inside one wrapper; lines without Han are copied unchanged. The first unmapped line
            // aborts the whole attempt.
            if (stripped.IndexOf('\n') >= 0)
            {
                string[] dlgLines = stripped.Split('\n');
                StringBuilder dlgOut = new StringBuilder(stripped.Length * 2);
                bool dlgAnyChinese = false;
                bool dlgAllMapped = true;
                for (int d = 0; d < dlgLines.Length; d++)
                {
                    string lineText = dlgLines[d].TrimEnd('\r');
                    string trimmedLine = lineText.Trim();
                    if (TextUtilities.ContainsHan(trimmedLine))
                    {
                        dlgAnyChinese = true;
                        string lineTranslated;
                        if (_exactTranslations.TryGetValue(trimmedLine, out lineTranslated))
                        {
                            // A mapped line is replaced entirely, so any leading indentation it
                            // had is not kept.
                            lineText = lineTranslated;
                        }
                        else
                        {
                            string lineOpenTag, lineInner, lineCloseTag;
                            string lineInnerEn;
                            if (TryUnwrapOuterMarkup(trimmedLine, out lineOpenTag, out lineInner, out lineCloseTag)
                                && _exactTranslations.TryGetValue(lineInner.Trim(), out lineInnerEn))
                            {
                                lineText = lineOpenTag + lineInnerEn + lineCloseTag;
                            }
                            else
                            {
                                dlgAllMapped = false;
                                break;
                            }
                        }
                    }

                    if (d > 0)
                    {
                        dlgOut.Append('\n');
                    }
                    dlgOut.Append(lineText);
                }

                // Requiring at least one Han line stops text with no Chinese at all from being
                // reported as translated.
                if (dlgAnyChinese && dlgAllMapped)
                {
                    translated = dlgOut.ToString();
                    return true;
                }
            }

            return false;
        }

        // Fast deterministic path: exact, template, then a short compound. Every result is
        // verified: every Chinese character must be gone.
        internal bool TryTranslateDeterministicFast(string source, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }

            // Exact matches always win; the wider stages below run only when the exact paths miss.
            if (TryTranslateExact(source, out translated))
            {
                return true;
            }

            string stripped = NormalizeNewlines(TextUtilities.StripRedirectedMarker(source));
            string trimmed = stripped.Trim();
            // Input with no Han characters returns false, so a caller cannot use this method to
            // pass such text through.
            if (trimmed.Length == 0 || !TextUtilities.ContainsHan(trimmed))
            {
                return false;
            }

            // Multi-line input gets only a whole-text template attempt here; there is no per-line
            // fallback as in TryTranslateOffline.
            if (trimmed.IndexOf('\n') >= 0)
            {
                string adapted;
                if (TryTranslateTemplate(trimmed, 0, out adapted) && !TextUtilities.ContainsHan(adapted))
                {
                    // The result is capitalized when the first visible character of the source,
                    // after any leading tags, is Han.
                    translated = PolishSentenceSpacing(adapted, IsHan(FirstNonTagChar(trimmed)));
                    return true;
                }

                return false;
            }

            bool capitalize = IsHan(FirstNonTagChar(trimmed));
            string singleAdapted;
            if (TryTranslateTemplate(trimmed, 0, out singleAdapted) && !TextUtilities.ContainsHan(singleAdapted))
            {
                translated = PolishSentenceSpacing(singleAdapted, capitalize);
                return true;
            }

            // Clause-delimited text is not handed to the compound splitter here.
            int hanCount = 0;
            // Any clause delimiter anywhere rejects the compound step; otherwise the loop counts
            // Han characters for the size limit below.
            for (int h = 0; h < trimmed.Length; h++)
            {
                char ch = trimmed[h];
                if (IsClauseDelimiter(ch))
                {
                    return false;
                }

                if (IsHan(ch))
                {
                    hanCount++;
                }
            }

            string compound;
            // The compound step is limited to 1 to 5 Han characters: a line with five Han
            // characters and no delimiter qualifies, while one with six is refused.
            if (hanCount > 0 && hanCount <= 5 && TryTranslateCompound(trimmed, out compound) && !TextUtilities.ContainsHan(compound))
            {
                translated = PolishSentenceSpacing(compound, capitalize);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Broadest entry point: exact paths, then a whole-text template, then either per-line
        /// TryTranslateSingleLine for multi-line text or the single-line chain. Unlike the fast
        /// path, it puts no limit on Han count or clause marks.
        /// </summary>
        internal bool TryTranslateOffline(string source, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }

            if (TryTranslateExact(source, out translated))
            {
                return true;
            }

            string stripped = NormalizeNewlines(TextUtilities.StripRedirectedMarker(source));
            string trimmed = stripped.Trim();
            if (trimmed.Length == 0 || !TextUtilities.ContainsHan(trimmed))
            {
                return false;
            }

            if (trimmed.IndexOf('\n') >= 0)
            {
                string adapted;
                if (TryTranslateTemplate(trimmed, 0, out adapted) && !TextUtilities.ContainsHan(adapted))
                {
                    translated = PolishSentenceSpacing(adapted, IsHan(FirstNonTagChar(trimmed)));
                    return true;
                }

                // The split uses the untrimmed text, so leading and trailing blank lines survive
                // into the output.
                string[] lines = stripped.Split('\n');
                StringBuilder sb = new StringBuilder(stripped.Length * 2);
                bool anyChinese = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string lineToken = lines[i];
                    string trimmedToken = lineToken.TrimEnd('\r');
                    if (TextUtilities.ContainsHan(trimmedToken))
                    {
                        string lineTranslated;
                        // One Han line that fails, or that still contains Han after translation,
                        // aborts the whole text; lines without Han are copied after their '\r' is
                        // removed.
                        if (!TryTranslateSingleLine(trimmedToken.Trim(), 0, out lineTranslated)
                            || TextUtilities.ContainsHan(lineTranslated))
                        {
                            return false;
                        }

                        trimmedToken = lineTranslated;
                        anyChinese = true;
                    }

                    if (i > 0)
                    {
                        sb.Append('\n');
                    }
                    sb.Append(trimmedToken);
                }

                if (anyChinese)
                {
                    string combined = sb.ToString();
                    // Refuse the combined result if any Chinese remains in it.
                    if (!TextUtilities.ContainsHan(combined))
                    {
                        translated = combined;
                        return true;
                    }
                }

                return false;
            }

            string singleTranslated;
            // A single line must come back non-empty and Han-free; TryTranslateSingleLine can
            // succeed while leaving untranslated clauses or slots in Chinese.
            if (TryTranslateSingleLine(trimmed, 0, out singleTranslated)
                && !string.IsNullOrEmpty(singleTranslated)
                && !TextUtilities.ContainsHan(singleTranslated))
            {
                translated = singleTranslated;
                return true;
            }

            return false;
        }

        // One line, through exact match, structural templates, clause splitting, and the
        // compound-word fallback. Shared by the offline path and template slots.
        private bool TryTranslateSingleLine(string line, int depth, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            string openTag;
            string innerSource;
            string closeTag;
            // The wrapper is peeled first and the recursion keeps the same depth, since a wrapper
            // is not nesting. If the inner text fails, the steps below run on the whole line, tags
            // included.
            if (TryUnwrapOuterMarkup(line, out openTag, out innerSource, out closeTag))
            {
                string innerTranslated;
                if (TryTranslateSingleLine(innerSource.Trim(), depth, out innerTranslated))
                {
                    translated = openTag + innerTranslated + closeTag;
                    return true;
                }
            }

            string value;
            if (_exactTranslations.TryGetValue(line, out value))
            {
                translated = value;
                return true;
            }

            // Only depth-0 lines are capitalized; slot text comes in at depth 1 or more, so it
            // stays lower case inside the surrounding English sentence.
            bool capitalize = (depth == 0) && IsHan(FirstNonTagChar(line));

            string adapted;
            if (TryTranslateTemplate(line, depth, out adapted))
            {
                translated = PolishSentenceSpacing(adapted, capitalize);
                return true;
            }

            // A trailing sentence mark usually hides why the template did not fire; retry
            // once without it before clause splitting can turn ": 「...」。" into
            // half-translated fragments.
            char trailingMark = line[line.Length - 1];
            // Lines of one or two characters are not retried. The full-width period, exclamation
            // and question marks become '.', '!' and '?' and are appended after the template
            // output.
            if (line.Length > 2 && (trailingMark == '\u3002' || trailingMark == '\uFF01' || trailingMark == '\uFF1F'))
            {
                string core = line.Substring(0, line.Length - 1).TrimEnd();
                if (TryTranslateTemplate(core, depth, out adapted))
                {
                    char asciiMark = NormalizeFullWidthPunctuation(trailingMark);
                    translated = PolishSentenceSpacing(adapted + asciiMark, capitalize);
                    return true;
                }
            }

            string clauses;
            // Clause splitting is allowed only up to depth 2; deeper slot text skips straight to
            // the compound fallback.
            if (depth <= 2 && TryTranslateByClauses(line, depth, out clauses))
            {
                translated = PolishSentenceSpacing(clauses, capitalize);
                return true;
            }

            string compound;
            // Here the compound fallback has no Han-count or delimiter limit, unlike the fast
            // path.
            if (TryTranslateCompound(line, out compound))
            {
                translated = PolishSentenceSpacing(compound, capitalize);
                return true;
            }

            return false;
        }

        // ---- Structural sentence templates ----------------------------------------

        private static readonly KeyValuePair<string, string>[] HonorificPatterns = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("长老", "Elder {0}"),
            new KeyValuePair<string, string>("掌门", "Sect Leader {0}"),
            new KeyValuePair<string, string>("宗主", "Sect Master {0}"),
            new KeyValuePair<string, string>("师兄", "Senior Brother {0}"),
            new KeyValuePair<string, string>("师姐", "Senior Sister {0}"),
            new KeyValuePair<string, string>("师弟", "Junior Brother {0}"),
            new KeyValuePair<string, string>("师妹", "Junior Sister {0}"),
            new KeyValuePair<string, string>("师父", "Master {0}"),
            new KeyValuePair<string, string>("师尊", "Honored Master {0}"),
            new KeyValuePair<string, string>("前辈", "Senior {0}"),
            new KeyValuePair<string, string>("道友", "Fellow Daoist {0}"),
            new KeyValuePair<string, string>("真人", "Immortal {0}"),
            new KeyValuePair<string, string>("仙子", "Fairy {0}"),
            new KeyValuePair<string, string>("老祖", "Patriarch {0}"),
            new KeyValuePair<string, string>("护法", "Protector {0}"),
            new KeyValuePair<string, string>("堂主", "Hall Master {0}"),
            new KeyValuePair<string, string>("公子", "Young Master {0}"),
            new KeyValuePair<string, string>("姑娘", "Miss {0}"),
            new KeyValuePair<string, string>("小姐", "Miss {0}"),
            new KeyValuePair<string, string>("先生", "Master {0}"),
            new KeyValuePair<string, string>("道长", "Daoist {0}")
        };

        // These characters mean something in ordinary Chinese; as a single-character
        // surname-bearing title (大长老, 小师弟) they are not surnames. Multi-character
        // entries (欧阳, 司马, ...) are unambiguous and stay available.
        private static readonly HashSet<string> AmbiguousTitleSurnamePrefixes = new HashSet<string>(StringComparer.Ordinal)
        {
            "大", "小", "老", "少", "前", "副", "正", "众", "诸", "各", "本", "男", "女",
            "真", "新", "旧", "善", "恶", "古", "仙", "魔", "妖", "神", "鬼", "灵", "圣",
            "天", "地", "玄", "金", "木", "水", "火", "土", "白", "黑", "青", "赤", "紫",
            "明", "暗", "空", "云", "风", "雷", "山", "石", "花", "草"
        };

        /// <summary>
        /// One node per character; a non-null Translation marks the end of a catalog key, and
        /// Children stays null on leaf nodes.
        /// </summary>
        private sealed class TrieNode
        {
            internal Dictionary<char, TrieNode> Children;
            internal string Translation;
        }

        /// <summary>
        /// Literals always has one more element than SlotIds: Literals[i] precedes slot i and the
        /// last element follows the final slot. Inner literals are never empty, while outer ones
        /// may be. For example, "A{0}B{1}" gives Literals ["A","B",""] and SlotIds [0,1].
        /// </summary>
        private sealed class SentenceTemplate
        {
            internal string[] Literals;        // literals[0] before the first slot ... final literal after the last
            internal int[] SlotIds;            // index per slot in order; ":P" markers removed
            internal bool[] IsPersonSlot;      // slot came from a {0:P} directive
            internal string EnglishFormat;     // English text with {N} slots
            /// <summary>
            /// Sizes the capture arrays; a slot id may appear more than once in a pattern, and each
            /// repeat must then capture identical text.
            /// </summary>
            internal int MaxSlotId;
            internal int LiteralHanCount;      // Chinese characters in all literal segments
            internal int TotalLiteralLen;      // total literal length
            internal string AnchorLiteral;     // longest literal after the first slot; rejects non-matching inputs fast
            internal bool HasQuotes;           // Chinese quote marks allow long quoted speech contents
            internal bool HasClausePunct;      // tolerant templates may contain a comma/semicolon
        }

        internal bool TryTranslateTemplate(string input, int depth, out string translated)
        {
            translated = null;
            // Depth above 3 stops the recursion that template slots start through TranslateSlot
            // and TryTranslateSingleLine.
            if (string.IsNullOrEmpty(input) || _templateCount == 0 || depth > 3)
            {
                return false;
            }

            // Each template sits in exactly one bucket, keyed by its own outer literal characters,
            // so looking up the input's first and last characters only finds templates that could
            // match. An input starting "AB" checks the (A,B) prefix bucket first, then the 'A'
            // bucket.
            int len = input.Length;
            List<SentenceTemplate> bucket;

            // Most specific first.
            if (len >= 2 && _byPrefix2.TryGetValue(PairKey(input[0], input[1]), out bucket) && TryMatchBucket(bucket, input, depth, out translated))
            {
                return true;
            }

            if (_byPrefix1.TryGetValue(input[0], out bucket) && TryMatchBucket(bucket, input, depth, out translated))
            {
                return true;
            }

            if (len >= 2 && _bySuffix2.TryGetValue(PairKey(input[len - 2], input[len - 1]), out bucket) && TryMatchBucket(bucket, input, depth, out translated))
            {
                return true;
            }

            if (_bySuffix1.TryGetValue(input[len - 1], out bucket) && TryMatchBucket(bucket, input, depth, out translated))
            {
                return true;
            }

            // Templates with no literal at either end are scanned linearly.
            if (_openTemplates.Count > 0 && TryMatchBucket(_openTemplates, input, depth, out translated))
            {
                return true;
            }

            return false;
        }

        private bool TryMatchBucket(List<SentenceTemplate> bucket, string input, int depth, out string translated)
        {
            translated = null;
            for (int i = 0; i < bucket.Count; i++)
            {
                SentenceTemplate t = bucket[i];
                // Each slot needs at least one character, so the input has to be at least as long
                // as all literals plus one character per slot: literals of total length 4 with two
                // slots need 6 characters.
                if (input.Length < t.TotalLiteralLen + t.SlotIds.Length)
                {
                    continue;
                }

                // The anchor is an inner literal that any match must contain, so one ordinal
                // IndexOf rejects most non-matching inputs before the recursive search starts.
                if (!string.IsNullOrEmpty(t.AnchorLiteral) && input.IndexOf(t.AnchorLiteral, StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                // New arrays for each template keep captures from a failed attempt from leaking
                // into the next one.
                string[] captured = new string[t.MaxSlotId + 1];
                bool[] personFlags = new bool[t.MaxSlotId + 1];
                if (!MatchTemplateSegments(t, input, captured, personFlags))
                {
                    continue;
                }

                string[] slots = new string[t.MaxSlotId + 1];
                // Every id up to MaxSlotId is filled in; an id the pattern never used stays null,
                // is passed as an empty string, and comes back as "".
                for (int s = 0; s <= t.MaxSlotId; s++)
                {
                    slots[s] = TranslateSlot(captured[s] ?? string.Empty, personFlags[s], depth + 1);
                }

                // The first matching template wins. Slot text that could not be translated comes
                // back still in Chinese, which is why the callers check the result for Han
                // characters.
                translated = FormatEnglishTemplate(t.EnglishFormat, slots);
                return true;
            }

            return false;
        }

        private static bool MatchTemplateSegments(SentenceTemplate t, string input, string[] captured, bool[] personFlags)
        {
            // The outer literals are pinned to the start and end of the input, and only the region
            // between them is handed to the slot search.
            string prefix = t.Literals[0];
            string suffix = t.Literals[t.Literals.Length - 1];

            if (prefix.Length > 0 && !input.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }
            if (suffix.Length > 0 && !input.EndsWith(suffix, StringComparison.Ordinal))
            {
                return false;
            }

            int leftAnchor = prefix.Length;
            int rightAnchor = input.Length - suffix.Length;
            // An anchor crossing means the prefix and suffix overlap in the input, so nothing is
            // left for the slots.
            if (rightAnchor < leftAnchor)
            {
                return false;
            }

            return MatchInteriorRecursive(t, input, 0, leftAnchor, rightAnchor, captured, personFlags);
        }

        private static bool MatchInteriorRecursive(SentenceTemplate t, string input, int slotPos, int curInputIdx, int endLimit, string[] captured, bool[] personFlags)
        {
            int slotCount = t.SlotIds.Length;
            int sid = t.SlotIds[slotPos];
            bool isPersonSlot = t.IsPersonSlot[slotPos];

            // The last slot takes everything left before the stripped suffix, because there is no
            // further literal to search for.
            if (slotPos == slotCount - 1)
            {
                int remainingLen = endLimit - curInputIdx;
                if (remainingLen <= 0)
                {
                    return false;
                }

                string val = input.Substring(curInputIdx, remainingLen);
                if (!ValidateCapturedSlot(t, val, isPersonSlot))
                {
                    return false;
                }
                // A repeated slot id must capture exactly what its earlier occurrence captured.
                if (captured[sid] != null && !string.Equals(captured[sid], val, StringComparison.Ordinal))
                {
                    return false;
                }

                captured[sid] = val;
                if (isPersonSlot)
                {
                    personFlags[sid] = true;
                }
                return true;
            }

            string delimiter = t.Literals[slotPos + 1];

            // Minimal expansion: the earliest mandatory delimiter that still validates lets
            // a short leftmost slot containing the delimiter character backtrack correctly.
            int searchStart = curInputIdx + 1;
            // The next literal must end by endLimit, so its start can be no later than endLimit
            // minus its length.
            int maxSearchSpace = endLimit - delimiter.Length;

            // Each occurrence of the literal is tried from left to right. For "{0}A{1}" on
            // "xAyAz", it first tries {0}="x" with {1}="yAz"; if the rest fails, it tries
            // {0}="xAy" with {1}="z".
            while (searchStart <= maxSearchSpace)
            {
                int matchIdx = input.IndexOf(delimiter, searchStart, StringComparison.Ordinal);
                if (matchIdx < 0 || matchIdx > maxSearchSpace)
                {
                    return false;
                }

                string val = input.Substring(curInputIdx, matchIdx - curInputIdx);
                if (ValidateCapturedSlot(t, val, isPersonSlot))
                {
                    string prev = captured[sid];
                    bool prevFlag = personFlags[sid];
                    if (prev == null || string.Equals(prev, val, StringComparison.Ordinal))
                    {
                        captured[sid] = val;
                        if (isPersonSlot)
                        {
                            personFlags[sid] = true;
                        }

                        if (MatchInteriorRecursive(t, input, slotPos + 1, matchIdx + delimiter.Length, endLimit, captured, personFlags))
                        {
                            return true;
                        }

                        // On failure the previous capture and flag are put back, so a shared slot
                        // id is not left holding text from an abandoned branch.
                        captured[sid] = prev;
                        personFlags[sid] = prevFlag;
                    }
                }

                searchStart = matchIdx + 1;
            }

            return false;
        }

        /// <summary>
        /// Person slots allow up to 16 characters and no clause marks, newline, curly quotes or
        /// colons. Other slots in templates without quotes refuse newlines and sentence marks, and
        /// refuse commas or semicolons unless the template itself has clause punctuation. Quoted
        /// templates accept any non-empty text.
        /// </summary>
        private static bool ValidateCapturedSlot(SentenceTemplate t, string val, bool isPerson)
        {
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }

            if (isPerson)
            {
                if (val.Length > 16)
                {
                    return false;
                }

                for (int k = 0; k < val.Length; k++)
                {
                    char ck = val[k];
                    if (IsClauseDelimiter(ck) || ck == '\n' || ck == '“' || ck == '”' || ck == ':' || ck == '：')
                    {
                        return false;
                    }
                }

                return true;
            }

            if (!t.HasQuotes)
            {
                for (int k = 0; k < val.Length; k++)
                {
                    char ck = val[k];
                    if (ck == '\n' || ck == '。' || ck == '！' || ck == '？')
                    {
                        return false;
                    }

                    if (!t.HasClausePunct && (ck == '，' || ck == '；'))
                    {
                        return false;
                    }
                }

                // A short single-slot predicate must not swallow a long noun object
                // (那些人都逃了，剩下你和我 ran away, leaving only you and me).
                if (t.LiteralHanCount <= 2 && t.SlotIds.Length == 1 && val.Length > 12)
                {
                    return false;
                }
            }

            return true;
        }

        private string TranslateSlot(string slotText, bool isPerson, int depth)
        {
            // Order of attempts: text without Han is returned trimmed, then an exact entry, then
            // person-name composition for person slots, then recursive single-line translation. If
            // every attempt fails, the Chinese comes back unchanged.
            string trimmedSlot = slotText.Trim();
            if (trimmedSlot.Length == 0 || !TextUtilities.ContainsHan(trimmedSlot))
            {
                return trimmedSlot;
            }

            string exact;
            if (_exactTranslations.TryGetValue(trimmedSlot, out exact))
            {
                return exact;
            }

            string translatedName;
            if (isPerson && TryTranslatePersonName(trimmedSlot, out translatedName))
            {
                return translatedName;
            }

            string recursed;
            // The depth passed in is already the caller's depth plus one, so a depth-3 slot still
            // recurses, and TryTranslateTemplate stops at depth 4.
            if (depth <= 3 && TryTranslateSingleLine(trimmedSlot, depth, out recursed))
            {
                return recursed;
            }

            return trimmedSlot;
        }

        // ---- Person-name composition -----------------------------------------------

        internal bool TryTranslatePersonName(string rawName, out string translatedName)
        {
            translatedName = null;
            // Only names of 2 to 8 characters are composed; anything else falls back to the other
            // slot strategies.
            if (string.IsNullOrEmpty(rawName) || rawName.Length < 2 || rawName.Length > 8)
            {
                return false;
            }

            string exact;
            if (_exactTranslations.TryGetValue(rawName, out exact))
            {
                translatedName = exact;
                return true;
            }

            // Surname + honorific: the whole text before the honorific must be a surname key, and
            // the honorific's format receives the English surname, as in "Elder {0}". Honorifics
            // are tried in table order and the first that fits wins.
            for (int pIdx = 0; pIdx < HonorificPatterns.Length; pIdx++)
            {
                string honorific = HonorificPatterns[pIdx].Key;
                if (rawName.Length <= honorific.Length || !rawName.EndsWith(honorific, StringComparison.Ordinal))
                {
                    continue;
                }

                string surnameChars = rawName.Substring(0, rawName.Length - honorific.Length);
                string enSurname;
                if (_surnames.TryGetValue(surnameChars, out enSurname))
                {
                    translatedName = string.Format(HonorificPatterns[pIdx].Value, enSurname);
                    return true;
                }
            }

            // The two-character surname is tried before the one-character one, and the given part
            // must be 1 or 2 characters. A 3-character name tries 2+1 and then 1+2; a 4-character
            // name tries only 2+2, because 1+3 is skipped.
            for (int splitLen = 2; splitLen >= 1; splitLen--)
            {
                if (rawName.Length <= splitLen || rawName.Length - splitLen > 2)
                {
                    continue;
                }

                string surChars = rawName.Substring(0, splitLen);
                string enSur;
                if (!_surnames.TryGetValue(surChars, out enSur))
                {
                    continue;
                }

                string givenChars = rawName.Substring(splitLen);

                string enGiven;
                // An exact translation of the given part is used only if it looks like one
                // capitalized word of lowercase letters; a multi-word meaning is refused.
                if (_exactTranslations.TryGetValue(givenChars, out enGiven) && IsLikelyPinyinGivenName(enGiven))
                {
                    translatedName = enSur + " " + enGiven;
                    return true;
                }

                if (givenChars.Length == 1)
                {
                    // Some dictionary surnames are also given-name characters (昭 Zhao):
                    // 夜昭 is a name here, not surname 夜 + noun.
                    string givenSurname;
                    if (_surnames.TryGetValue(givenChars, out givenSurname))
                    {
                        translatedName = enSur + " " + givenSurname;
                        return true;
                    }

                    // A numeral given name is spelled as its pinyin syllable (夜一 -> Ye Yi).
                    string numeralName = NumeralGivenName(givenChars[0]);
                    if (numeralName != null)
                    {
                        translatedName = enSur + " " + numeralName;
                        return true;
                    }
                }
                else if (givenChars.Length == 2)
                {
                    string s1, s2;
                    if (_surnames.TryGetValue(givenChars.Substring(0, 1), out s1) && _surnames.TryGetValue(givenChars.Substring(1, 1), out s2))
                    {
                        // Both given characters read as surname syllables and are joined into one
                        // word with the second lowercased: surname "Ab" with readings "Cd" and
                        // "Ef" gives "Ab Cdef".
                        translatedName = enSur + " " + s1 + s2.ToLowerInvariant();
                        return true;
                    }
                }
            }

            return false;
        }

        // ---- Clause / dialogue segmentation (fallback only; first split level) -----

        private bool TryTranslateByClauses(string line, int depth, out string translated)
        {
            translated = null;
            List<string> clauses = new List<string>();
            List<char> delimiters = new List<char>();

            int clauseStart = 0;
            // Delimiters inside Chinese quotes or inside [ ] or < > tags do not split; both depths
            // count nesting and never drop below zero.
            int quoteDepth = 0;
            int angleDepth = 0;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '“' || c == '「' || c == '『')
                {
                    quoteDepth++;
                    continue;
                }

                if (c == '”' || c == '」' || c == '』')
                {
                    // Never underflow: a stray close mustn't mask a future open.
                    if (quoteDepth > 0)
                    {
                        quoteDepth--;
                    }

                    continue;
                }

                // Inline color/size tags carry their own commas: "[color=#2B2B2B]，[/color]"
                // must not split a clause.
                if (c == '[' || c == '<')
                {
                    angleDepth++;
                    continue;
                }

                if (c == ']' || c == '>')
                {
                    if (angleDepth > 0)
                    {
                        angleDepth--;
                        continue;
                    }
                }

                if (quoteDepth == 0 && angleDepth == 0 && IsClauseDelimiter(c))
                {
                    // The clause text excludes its delimiter; the delimiter is kept in the
                    // parallel list so it can be re-emitted in ASCII form.
                    clauses.Add(line.Substring(clauseStart, i - clauseStart));
                    delimiters.Add(c);
                    clauseStart = i + 1;
                }
            }

            if (delimiters.Count == 0)
            {
                return false;
            }

            // A single clause is one sentence in different clothes, not a clause list; only
            // a sentence mark qualifies, so ": 「...」，" cannot split around a lone comma.
            if (clauseStart < line.Length)
            {
                // Text after the last delimiter becomes a final clause with the '\0' sentinel,
                // meaning nothing is appended after it.
                clauses.Add(line.Substring(clauseStart));
                delimiters.Add('\0');
            }

            if (clauses.Count == 1 && delimiters[0] != '。' && delimiters[0] != '！' && delimiters[0] != '？')
            {
                return false;
            }

            StringBuilder outSb = new StringBuilder(line.Length * 2);
            bool anyRecursed = false;
            // The first clause is capitalized if the line starts with Han; after that,
            // capitalization follows whether the previous delimiter maps to '.', '!' or '?'.
            bool capitalizeNext = IsHan(FirstNonTagChar(line));

            for (int i = 0; i < clauses.Count; i++)
            {
                string clause = clauses[i].Trim();
                string resolved = clause;
                if (clause.Length > 0 && TextUtilities.ContainsHan(clause))
                {
                    string exact;
                    string templated;
                    string compound;
                    // Each clause tries an exact entry, a template one level deeper, then the
                    // compound fallback; clauses are not split again. A clause that resolves
                    // nowhere stays in Chinese, and the method still succeeds if another clause
                    // resolved.
                    if (_exactTranslations.TryGetValue(clause, out exact))
                    {
                        resolved = exact;
                        anyRecursed = true;
                    }
                    else if (TryTranslateTemplate(clause, depth + 1, out templated))
                    {
                        resolved = templated;
                        anyRecursed = true;
                    }
                    else if (TryTranslateCompound(clause, out compound))
                    {
                        resolved = compound;
                        anyRecursed = true;
                    }
                }

                if (capitalizeNext && resolved.Length > 0)
                {
                    resolved = CapitalizeFirstLetter(resolved);
                }

                outSb.Append(resolved);
                char delim = delimiters[i];
                if (delim != '\0')
                {
                    // The delimiter is emitted as its ASCII counterpart, followed by one space
                    // when a non-empty clause comes next.
                    char newDelim = NormalizeFullWidthPunctuation(delim);
                    if (newDelim == '\0')
                    {
                        newDelim = delim;
                    }

                    outSb.Append(newDelim);
                    if (i + 1 < clauses.Count && clauses[i + 1].Trim().Length > 0)
                    {
                        outSb.Append(' ');
                    }

                    capitalizeNext = (newDelim == '.' || newDelim == '!' || newDelim == '?');
                }
            }

            // If no clause resolved, the method fails instead of returning the line with only its
            // punctuation changed.
            if (!anyRecursed)
            {
                return false;
            }

            translated = outSb.ToString();
            return true;
        }

        // ---- Compound-word fallback (Han-run trie + grammar/numeral syllables) ------

        internal bool TryTranslateCompound(string source, out string translated)
        {
            translated = null;
            // Segmentation needs at least a compound or a char-grammar entry; with both tables
            // empty, no Han run could ever be covered.
            if (string.IsNullOrEmpty(source) || (_compoundCount == 0 && _charGrammar.Count == 0))
            {
                return false;
            }

            StringBuilder sb = new StringBuilder(source.Length * 2);
            int successCount = 0;
            bool lastAppendWasWord = false;
            int n = source.Length;
            int i = 0;
            while (i < n)
            {
                char c = source[i];

                // Inline color/size tags pass through untouched: they hold no Han
                // characters, so there is nothing to translate and nothing to segment.
                if (c == '<' || c == '[')
                {
                    char closeTag = c == '<' ? '>' : ']';
                    int tagEnd = source.IndexOf(closeTag, i + 1);
                    // A bracket counts as a tag only when its close appears within 48 characters
                    // and no Han lies between; otherwise the bracket falls through and is treated
                    // as an ordinary character.
                    if (tagEnd > i && tagEnd - i <= 48 && IsMarkupTag(source, i, tagEnd))
                    {
                        // An opening tag after a translated word gets a space before it. After a
                        // closing tag the next word is spaced off, so "word[/color]next" comes out
                        // as "word[/color] next".
                        bool isClose = tagEnd > i + 1 && source[i + 1] == '/';
                        if (!isClose && lastAppendWasWord && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        {
                            sb.Append(' ');
                        }

                        sb.Append(source, i, tagEnd - i + 1);
                        if (isClose)
                        {
                            lastAppendWasWord = true;
                        }
                        else
                        {
                            lastAppendWasWord = false;
                        }

                        i = tagEnd + 1;
                        continue;
                    }
                }

                if (c == '…')
                {
                    // A run of ellipsis characters of any length collapses to one "...", and a run
                    // of em dashes to one " - ".
                    while (i < n && source[i] == '…')
                    {
                        i++;
                    }

                    sb.Append("...");
                    lastAppendWasWord = false;
                    continue;
                }

                if (c == '—')
                {
                    while (i < n && source[i] == '—')
                    {
                        i++;
                    }

                    sb.Append(" - ");
                    lastAppendWasWord = false;
                    continue;
                }

                if (IsHan(c))
                {
                    int spanEnd = i + 1;
                    while (spanEnd < n && IsHan(source[spanEnd]))
                    {
                        spanEnd++;
                    }

                    // Records whether the output so far ends in an ASCII digit, possibly followed
                    // by spaces, so a classifier right after a number can be absorbed silently.
                    bool precededByDigit = sb.Length > 0 && EndsWithDigitOrSpaceAfterDigit(sb);
                    string segmentOutput;
                    // If any Han run cannot be fully covered, the whole call fails rather than
                    // returning partly Chinese text.
                    if (!TrySegmentHanSpan(source, i, spanEnd - i, precededByDigit, out segmentOutput))
                    {
                        return false;
                    }

                    if (!string.IsNullOrEmpty(segmentOutput))
                    {
                        AppendWordWithSpace(sb, segmentOutput);
                        lastAppendWasWord = true;
                    }

                    // Counts Han runs handled, not words; a run made only of elided characters
                    // still counts.
                    successCount++;
                    i = spanEnd;
                    continue;
                }

                char mapped = NormalizeFullWidthPunctuation(c);
                if (mapped != '\0')
                {
                    sb.Append(mapped);
                    // Attach closing/mid punctuation (comma, colon, semicolon, close bracket)
                    // directly to the preceding word; keep opening brackets attached to the
                    // following word instead.
                    if (mapped == ',' || mapped == ':' || mapped == ';' || mapped == ')' || mapped == ']')
                    {
                        // A space follows commas, colons, semicolons and closing brackets unless
                        // the next source character is already a space or line break; opening
                        // brackets get no trailing space.
                        if (i + 1 < n && source[i + 1] != ' ' && source[i + 1] != '\r' && source[i + 1] != '\n')
                        {
                            sb.Append(' ');
                        }
                    }

                    lastAppendWasWord = false;
                    i++;
                    continue;
                }

                // An ASCII word right after a translated word gets a separating space.
                if (lastAppendWasWord && IsAsciiWordChar(c))
                {
                    sb.Append(' ');
                }

                sb.Append(c);
                lastAppendWasWord = false;
                i++;
            }

            if (successCount == 0)
            {
                return false;
            }

            // The trimmed result must be non-empty and free of Han characters, or the call fails.
            string result = sb.ToString().Trim();
            if (result.Length == 0 || TextUtilities.ContainsHan(result))
            {
                return false;
            }

            translated = result;
            return true;
        }

        /// <summary>
        /// Best-path search over the positions 0..len of one Han run. bestCost[j] is the top score
        /// for covering the first j characters, and each edge adds a word. Scores are L²·20 for a
        /// trie compound of length L, L²·22 for surname+honorific, 30 for numeral+classifier, 8 for
        /// a classifier after a digit, and 2 (or 1 when elided) for a grammar character. Squaring
        /// favors long words: one 4-character compound scores 320, while two 2-character ones score
        /// 160.
        /// </summary>
        private bool TrySegmentHanSpan(string source, int start, int len, bool precededByAsciiDigit, out string spanOut)
        {
            spanOut = null;

            int[] bestCost = new int[len + 1];
            int[] prev = new int[len + 1];
            string[] edgeWord = new string[len + 1];
            for (int j = 1; j <= len; j++)
            {
                // bestCost[0] keeps its default 0 as the start. Every edge adds a positive score,
                // so any reachable position ends up at 1 or more and the negative sentinel marks
                // unreachable ones.
                bestCost[j] = -1000000;
                prev[j] = -1;
            }

            for (int spanOffset = 0; spanOffset < len; spanOffset++)
            {
                if (bestCost[spanOffset] < 0)
                {
                    continue;
                }

                int globalPos = start + spanOffset;
                char c = source[globalPos];

                // Compound words at any offset in the Han run
                if (_compoundRoot.Children != null)
                {
                    TrieNode node = _compoundRoot;
                    // The trie is walked from this offset while characters match, and every key
                    // end of two or more characters offers an edge to the position after it.
                    for (int matchLen = spanOffset; matchLen < len && node.Children != null && node.Children.TryGetValue(source[start + matchLen], out node); matchLen++)
                    {
                        int spanLen = matchLen - spanOffset + 1;
                        if (spanLen >= 2 && node.Translation != null)
                        {
                            int cost = bestCost[spanOffset] + (spanLen * spanLen * 20);
                            if (cost > bestCost[matchLen + 1])
                            {
                                bestCost[matchLen + 1] = cost;
                                prev[matchLen + 1] = spanOffset;
                                edgeWord[matchLen + 1] = node.Translation;
                            }
                        }
                    }
                }

                // Surname + honorific scores above a plain compound of the same length;
                // honorifics are strongly title-like.
                int surLen;
                string consumed;
                // The match is tested against the whole source string, so the length is checked
                // again to make sure it does not run past this Han run.
                if (TryMatchSurnameHonorificAt(source, globalPos, out surLen, out consumed) && spanOffset + surLen <= len)
                {
                    // A one-character surname with a two-character honorific covers 3 characters
                    // and scores 9·22 = 198, beating a 3-character compound's 180.
                    int cost = bestCost[spanOffset] + (surLen * surLen * 22);
                    if (cost > bestCost[spanOffset + surLen])
                    {
                        bestCost[spanOffset + surLen] = cost;
                        prev[spanOffset + surLen] = spanOffset;
                        edgeWord[spanOffset + surLen] = consumed;
                    }
                }

                // Bare numerals paired with unit classifiers
                if (spanOffset == 0 && precededByAsciiDigit && IsClassifier(c))
                {
                    int cost = bestCost[0] + 8;
                    if (cost > bestCost[1])
                    {
                        bestCost[1] = cost;
                        prev[1] = 0;
                        edgeWord[1] = string.Empty;
                    }
                }

                int numeralValue = ChineseSmallNumeral(c);
                // A numeral followed by a classifier becomes digits, or "a" for the numeral one
                // with '个'. The three numerals for ten, hundred and thousand give "10", "100" and
                // "1000". The fixed score of 30 loses to a 2-character compound (80) covering the
                // same characters.
                if (numeralValue > 0 && spanOffset + 1 < len && IsClassifier(source[globalPos + 1]))
                {
                    string word = (numeralValue == 1 && source[globalPos + 1] == '个') ? "a" : numeralValue.ToString();
                    int cost = bestCost[spanOffset] + 30;
                    if (cost > bestCost[spanOffset + 2])
                    {
                        bestCost[spanOffset + 2] = cost;
                        prev[spanOffset + 2] = spanOffset;
                        edgeWord[spanOffset + 2] = word;
                    }
                }

                string gram;
                // Grammar characters score lowest, so they only fill gaps that no compound, name
                // or numeral covers.
                if (_charGrammar.TryGetValue(c, out gram))
                {
                    string gramWord = string.Equals(gram, ElideToken, StringComparison.Ordinal) ? string.Empty : gram;
                    int cost = bestCost[spanOffset] + (gramWord.Length == 0 ? 1 : 2);
                    if (cost > bestCost[spanOffset + 1])
                    {
                        bestCost[spanOffset + 1] = cost;
                        prev[spanOffset + 1] = spanOffset;
                        edgeWord[spanOffset + 1] = gramWord;
                    }
                }
            }

            if (bestCost[len] < 0)
            {
                // A prose sentence the catalog cannot cover must keep failing here, or a
                // Chinese line comes back as-is.
                return false;
            }

            // The path is rebuilt by following prev back from len to 0; empty words from elided
            // characters or absorbed classifiers are skipped.
            List<string> reversedWords = new List<string>(len);
            int cursor = len;
            while (cursor > 0)
            {
                string w = edgeWord[cursor];
                if (!string.IsNullOrEmpty(w))
                {
                    reversedWords.Add(w);
                }

                cursor = prev[cursor];
            }

            reversedWords.Reverse();

            StringBuilder spanSb = new StringBuilder(len * 6);
            for (int i = 0; i < reversedWords.Count; i++)
            {
                AppendWordWithSpace(spanSb, reversedWords[i]);
            }

            spanOut = spanSb.ToString();
            return true;
        }

        /// <summary>
        /// Tries a two-character and then a one-character surname at pos, followed by any honorific
        /// in table order; the first honorific that fits wins. At least three characters must
        /// remain from pos, the shortest surname+honorific length.
        /// </summary>
        private bool TryMatchSurnameHonorificAt(string s, int pos, out int totalLen, out string rendered)
        {
            totalLen = 0;
            rendered = null;
            if (_surnames.Count == 0 || pos >= s.Length - 2)
            {
                return false;
            }

            for (int sLen = 2; sLen >= 1; sLen--)
            {
                // The surname must leave at least one character after it for the honorific.
                if (pos + sLen >= s.Length)
                {
                    continue;
                }

                string sChars = s.Substring(pos, sLen);
                // Single-character surnames in the ambiguous set are skipped; two-character
                // surnames are never filtered.
                if (sLen == 1 && AmbiguousTitleSurnamePrefixes.Contains(sChars))
                {
                    // 大/小/老/少 ... are words far more often than surnames: 大长老
                    // (Great Elder) must not segment as surname 大.
                    continue;
                }

                string enSur;
                if (!_surnames.TryGetValue(sChars, out enSur))
                {
                    continue;
                }

                for (int pIdx = 0; pIdx < HonorificPatterns.Length; pIdx++)
                {
                    string honorific = HonorificPatterns[pIdx].Key;
                    if (pos + sLen + honorific.Length > s.Length || string.CompareOrdinal(s, pos + sLen, honorific, 0, honorific.Length) != 0)
                    {
                        continue;
                    }

                    totalLen = sLen + honorific.Length;
                    rendered = string.Format(HonorificPatterns[pIdx].Value, enSur);
                    return true;
                }
            }

            return false;
        }

        // ---- Surface polish: whole-phrase postprocessor replacements ----------------

        internal string ApplyPostprocessors(string englishText)
        {
            // Each key is replaced only where it stands as a whole phrase, with no letter or digit
            // on either side. Replacements apply in dictionary enumeration order, so a later key
            // can match text produced by an earlier one.
            if (string.IsNullOrEmpty(englishText) || _postprocessors.Count == 0)
            {
                return englishText;
            }

            string current = englishText;
            foreach (KeyValuePair<string, string> kvp in _postprocessors)
            {
                // A quick case-insensitive IndexOf skips the rebuild for keys that do not occur at
                // all.
                if (current.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                current = ReplaceWholePhraseIgnoreCase(current, kvp.Key, kvp.Value);
            }

            return current;
        }

        // ---- Catalog indexing helpers ----------------------------------------------

        private void AddCompound(string hanKey, string target)
        {
            // Walks the key one character at a time, creating nodes as needed; the count rises
            // only when the end node had no translation yet, and its translation is then
            // overwritten.
            TrieNode node = _compoundRoot;
            for (int i = 0; i < hanKey.Length; i++)
            {
                char keyChar = hanKey[i];
                if (node.Children == null)
                {
                    node.Children = new Dictionary<char, TrieNode>();
                }

                TrieNode next;
                if (!node.Children.TryGetValue(keyChar, out next))
                {
                    next = new TrieNode();
                    node.Children[keyChar] = next;
                }

                node = next;
            }

            if (node.Translation == null)
            {
                _compoundCount++;
            }
            node.Translation = target;
        }

        // Pattern syntax: literal Chinese text; {0},{1}... capture a slot, {N:P} marks slot N
        // as a person name. Empty capture slots are rejected at match time.
        private static SentenceTemplate ParseTemplate(string pattern, string englishFormat)
        {
            // Splits the pattern at {N} or {N:P} markers into literals and slot ids. It returns
            // null for an unclosed brace, an empty literal between slots, a non-numeric id or one
            // outside 0-8, a pattern with no slots, or one with no literal text at all.
            // "A{0}B{1:P}" gives Literals ["A","B",""], SlotIds [0,1] and IsPersonSlot
            // [false,true].
            List<string> literalList = new List<string>();
            List<int> slotIdList = new List<int>();
            List<bool> personList = new List<bool>();

            int p = 0;
            int maxSlotId = -1;
            int literalHanCount = 0;
            int totalLiteralLen = 0;
            string longestLiteral = string.Empty;

            while (p < pattern.Length)
            {
                int braceStart = pattern.IndexOf('{', p);
                if (braceStart < 0)
                {
                    string trailing = pattern.Substring(p);
                    literalList.Add(trailing);
                    literalHanCount += CountHan(trailing);
                    totalLiteralLen += trailing.Length;
                    p = pattern.Length;
                    break;
                }

                int braceEnd = pattern.IndexOf('}', braceStart + 1);
                if (braceEnd < 0)
                {
                    return null;
                }

                string literal = pattern.Substring(p, braceStart - p);
                // Literals between slots may not be empty: an empty delimiter stalls the
                // interior search at the slot's start position.
                if (slotIdList.Count > 0 && literal.Length == 0)
                {
                    return null;
                }

                literalList.Add(literal);
                literalHanCount += CountHan(literal);
                totalLiteralLen += literal.Length;

                // Only literals that follow a slot can become the anchor, since the first literal
                // is already checked by StartsWith. The trailing literal is added in the branch
                // above and never updates the anchor.
                if (slotIdList.Count > 0 && literal.Length > longestLiteral.Length)
                {
                    longestLiteral = literal;
                }

                string indexToken = pattern.Substring(braceStart + 1, braceEnd - braceStart - 1);
                bool isPerson = false;
                // The ":P" suffix is matched case-insensitively, so ":p" also marks a person slot.
                if (indexToken.EndsWith(":P", StringComparison.OrdinalIgnoreCase))
                {
                    isPerson = true;
                    indexToken = indexToken.Substring(0, indexToken.Length - 2);
                }

                int sid;
                // Ids are limited to 0-8, so each fits in one digit, which is all
                // FormatEnglishTemplate parses.
                if (!int.TryParse(indexToken, out sid) || sid < 0 || sid > 8)
                {
                    return null;
                }

                if (sid > maxSlotId)
                {
                    maxSlotId = sid;
                }

                slotIdList.Add(sid);
                personList.Add(isPerson);
                p = braceEnd + 1;
            }

            if (slotIdList.Count == 0 || maxSlotId < 0)
            {
                return null;
            }

            if (literalList.Count == slotIdList.Count)
            {
                // Template ended exactly on a '}': the scanner needs one trailing literal
                // on the list.
                literalList.Add(string.Empty);
            }

            if (totalLiteralLen == 0)
            {
                return null;
            }

            // Only the two opening quote forms are checked. Quotes also imply clause punctuation,
            // and a newline in the pattern counts as clause punctuation too.
            bool hasQuotes = pattern.IndexOf('“') >= 0 || pattern.IndexOf('「') >= 0;
            bool hasClausePunct = hasQuotes || pattern.IndexOf('，') >= 0 || pattern.IndexOf('；') >= 0 || pattern.IndexOf('\n') >= 0;

            return new SentenceTemplate
            {
                Literals = literalList.ToArray(),
                SlotIds = slotIdList.ToArray(),
                IsPersonSlot = personList.ToArray(),
                EnglishFormat = englishFormat,
                MaxSlotId = maxSlotId,
                LiteralHanCount = literalHanCount,
                TotalLiteralLen = totalLiteralLen,
                AnchorLiteral = longestLiteral,
                HasQuotes = hasQuotes,
                HasClausePunct = hasClausePunct
            };
        }

        /// <summary>
        /// A template goes into exactly one index, chosen in this order: a two-character prefix, a
        /// one-character prefix, a two-character suffix, a one-character suffix, otherwise the open
        /// list. A template with a prefix literal is never filed by its suffix.
        /// </summary>
        private void IndexTemplate(SentenceTemplate t)
        {
            _templateCount++;
            string first = t.Literals[0];
            string last = t.Literals[t.Literals.Length - 1];

            if (first.Length >= 2)
            {
                AddToBucket(_byPrefix2, PairKey(first[0], first[1]), t);
            }
            else if (first.Length == 1)
            {
                AddToCharBucket(_byPrefix1, first[0], t);
            }
            else if (last.Length >= 2)
            {
                AddToBucket(_bySuffix2, PairKey(last[last.Length - 2], last[last.Length - 1]), t);
            }
            else if (last.Length == 1)
            {
                AddToCharBucket(_bySuffix1, last[0], t);
            }
            else
            {
                _openTemplates.Add(t);
            }
        }

        private void SortAllTemplateBuckets()
        {
            Comparison<SentenceTemplate> comparer = CompareTemplateSpecificity;
            foreach (List<SentenceTemplate> bucket in _byPrefix2.Values)
            {
                bucket.Sort(comparer);
            }
            foreach (List<SentenceTemplate> bucket in _byPrefix1.Values)
            {
                bucket.Sort(comparer);
            }
            foreach (List<SentenceTemplate> bucket in _bySuffix2.Values)
            {
                bucket.Sort(comparer);
            }
            foreach (List<SentenceTemplate> bucket in _bySuffix1.Values)
            {
                bucket.Sort(comparer);
            }

            _openTemplates.Sort(comparer);
        }

        /// <summary>
        /// More Han characters in the literals sort first, then a longer total literal length;
        /// List.Sort is not stable, so templates tied on both keep no guaranteed order.
        /// </summary>
        private static int CompareTemplateSpecificity(SentenceTemplate a, SentenceTemplate b)
        {
            int spec = b.LiteralHanCount.CompareTo(a.LiteralHanCount);
            if (spec != 0)
            {
                return spec;
            }

            return b.TotalLiteralLen.CompareTo(a.TotalLiteralLen);
        }

        private static void AddToBucket(Dictionary<int, List<SentenceTemplate>> map, int key, SentenceTemplate t)
        {
            List<SentenceTemplate> list;
            if (!map.TryGetValue(key, out list))
            {
                list = new List<SentenceTemplate>();
                map[key] = list;
            }

            list.Add(t);
        }

        private static void AddToCharBucket(Dictionary<char, List<SentenceTemplate>> map, char key, SentenceTemplate t)
        {
            List<SentenceTemplate> list;
            if (!map.TryGetValue(key, out list))
            {
                list = new List<SentenceTemplate>();
                map[key] = list;
            }

            list.Add(t);
        }

        private static int PairKey(char a, char b)
        {
            // A char is 16 bits, so shifting the first one up by 16 packs both into one int
            // without collisions: 'A' (0x41) and 'B' (0x42) give 0x00410042.
            return (a << 16) | b;
        }

        private static string FormatEnglishTemplate(string fmt, string[] slots)
        {
            StringBuilder sb = new StringBuilder(fmt.Length + 32);
            int p = 0;
            while (p < fmt.Length)
            {
                // Only a brace, one character and a closing brace count as a placeholder, and the
                // character must be a digit within the slots array; "{10}" or "{x}" is copied
                // literally.
                if (fmt[p] == '{' && p + 2 < fmt.Length && fmt[p + 2] == '}')
                {
                    int slotIdx = fmt[p + 1] - '0';
                    if (slotIdx >= 0 && slotIdx < slots.Length)
                    {
                        sb.Append(slots[slotIdx] ?? string.Empty);
                        p += 3;
                        continue;
                    }
                }

                sb.Append(fmt[p]);
                p++;
            }

            return sb.ToString();
        }

        private static void AppendWordWithSpace(StringBuilder sb, string word)
        {
            // A space is inserted only after an ASCII letter or digit, a Han character or '%', so
            // a word after a space, an opening quote or a bracket attaches directly.
            if (string.IsNullOrEmpty(word))
            {
                return;
            }

            if (sb.Length > 0)
            {
                char last = sb[sb.Length - 1];
                if (IsAsciiWordChar(last) || IsHan(last) || last == '%')
                {
                    sb.Append(' ');
                }
            }

            sb.Append(word);
        }

        // Collapses runs of spaces and drops a space right before closing punctuation.
        private static string PolishSentenceSpacing(string text, bool capitalizeFirst)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            StringBuilder sb = new StringBuilder(text.Length);
            bool lastWasSpace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == ' ')
                {
                    // Leading spaces and repeated spaces are dropped, and so is a space before , .
                    // ! ? ; : or ). Only the space character is handled; tabs and newlines pass
                    // through unchanged.
                    if (sb.Length == 0 || lastWasSpace)
                    {
                        continue;
                    }

                    if (i + 1 < text.Length)
                    {
                        char next = text[i + 1];
                        if (next == ',' || next == '.' || next == '!' || next == '?' || next == ';' || next == ':' || next == ')')
                        {
                            continue;
                        }
                    }

                    sb.Append(' ');
                    lastWasSpace = true;
                }
                else
                {
                    sb.Append(c);
                    lastWasSpace = false;
                }
            }

            string polished = sb.ToString().Trim();

            // A speech/thought clause after a speaker lead-in starts a fresh sentence -
            // ': "...' -> ': "Na...' - even when a slot supplied a comma earlier.
            int speechOpen = polished.IndexOf(": \"", StringComparison.Ordinal);
            // Only the first ': "' in the text is checked, and only a lowercase letter directly
            // after the quote is raised.
            if (speechOpen >= 0 && speechOpen + 3 < polished.Length && char.IsLower(polished[speechOpen + 3]))
            {
                polished = polished.Substring(0, speechOpen + 3)
                    + char.ToUpperInvariant(polished[speechOpen + 3])
                    + polished.Substring(speechOpen + 4);
            }

            return capitalizeFirst ? CapitalizeFirstLetter(polished) : polished;
        }

        private static string CapitalizeFirstLetter(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            // Leading tags of up to 48 characters and non-letter characters such as quotes are
            // skipped, so "\"hello" becomes "\"Hello". The first letter found is uppercased only
            // if it is lowercase.
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '[' || s[i] == '<')
                {
                    char closeTag = s[i] == '[' ? ']' : '>';
                    int tagEnd = s.IndexOf(closeTag, i + 1);
                    if (tagEnd > i && tagEnd - i <= 48)
                    {
                        i = tagEnd + 1;
                        continue;
                    }
                }

                if (char.IsLetter(s[i]))
                {
                    if (char.IsLower(s[i]))
                    {
                        return s.Substring(0, i) + char.ToUpperInvariant(s[i]) + s.Substring(i + 1);
                    }

                    return s;
                }

                if (char.IsDigit(s[i]))
                {
                    // Text that starts with a number stays as it is.
                    return s;
                }

                i++;
            }

            return s;
        }

        // First character that is not whitespace or inside a leading markup tag -
        // the display case class comes from this.
        private static char FirstNonTagChar(string s)
        {
            // Tags are skipped with the same 48-character limit as CapitalizeFirstLetter. A string
            // with nothing visible returns '\0', which IsHan treats as non-Han, so it leads to no
            // capitalization.
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '[' || s[i] == '<')
                {
                    char closeTag = s[i] == '[' ? ']' : '>';
                    int tagEnd = s.IndexOf(closeTag, i + 1);
                    if (tagEnd > i && tagEnd - i <= 48)
                    {
                        i = tagEnd + 1;
                        continue;
                    }
                }

                if (!char.IsWhiteSpace(s[i]))
                {
                    return s[i];
                }

                i++;
            }

            return '\0';
        }

        private static bool TryUnwrapOuterMarkup(string s, out string openTag, out string inner, out string closeTag)
        {
            openTag = null;
            inner = null;
            closeTag = null;
            // Eight is the length of "[/color]". The index checks below also need at least one
            // character between the opening and closing tags.
            if (string.IsNullOrEmpty(s) || s.Length < 8)
            {
                return false;
            }

            if (s.StartsWith("[color=", StringComparison.OrdinalIgnoreCase) && s.EndsWith("[/color]", StringComparison.OrdinalIgnoreCase))
            {
                int gt = s.IndexOf(']');
                // For "[color=#fff]ab[/color]", gt is 11 and the length is 22, so the inner text
                // is the 2 characters "ab". An inner text that holds another closing tag is
                // refused, since the wrapper would then not be a single outer pair.
                if (gt > 6 && gt < s.Length - 8)
                {
                    string candidateInner = s.Substring(gt + 1, s.Length - gt - 1 - 8);
                    if (candidateInner.IndexOf("[/color]", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        openTag = s.Substring(0, gt + 1);
                        inner = candidateInner;
                        closeTag = s.Substring(s.Length - 8);
                        return true;
                    }
                }
            }
            else if (s.StartsWith("<font", StringComparison.OrdinalIgnoreCase) && s.EndsWith("</font>", StringComparison.OrdinalIgnoreCase))
            {
                int gt = s.IndexOf('>');
                if (gt > 4 && gt < s.Length - 7)
                {
                    string candidateInner = s.Substring(gt + 1, s.Length - gt - 1 - 7);
                    if (candidateInner.IndexOf("</font>", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        openTag = s.Substring(0, gt + 1);
                        inner = candidateInner;
                        closeTag = s.Substring(s.Length - 7);
                        return true;
                    }
                }
            }

            return false;
        }

        private static string NormalizeNewlines(string s)
        {
            if (s.IndexOf('\r') < 0)
            {
                return s;
            }

            // CRLF is replaced before lone CR, so "\r\n" becomes one '\n' rather than two.
            return s.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        private static bool IsCompoundCandidate(string source, string target)
        {
            // Trie keys must be 2 to 16 characters, all Han, with a target of 1 to 64 characters;
            // every other exact entry only matches whole strings.
            if (source.Length < 2 || source.Length > 16)
            {
                return false;
            }

            if (target.Length == 0 || target.Length > 64)
            {
                return false;
            }

            for (int i = 0; i < source.Length; i++)
            {
                if (!IsHan(source[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsLikelyPinyinGivenName(string en)
        {
            // Accepts one word of 2 to 14 letters starting uppercase with every later letter
            // lowercase: "Ming" passes, while "MING" or "Ming Yue" fail. char.IsLower also accepts
            // non-ASCII lowercase letters.
            if (string.IsNullOrEmpty(en) || en.Length < 2 || en.Length > 14)
            {
                return false;
            }

            if (!char.IsUpper(en[0]))
            {
                return false;
            }

            for (int i = 1; i < en.Length; i++)
            {
                if (!char.IsLower(en[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static string NumeralGivenName(char c)
        {
            // Covers one to nine only; any other character returns null and composition moves on.
            switch (c)
            {
                case '一': return "Yi";
                case '二': return "Er";
                case '三': return "San";
                case '四': return "Si";
                case '五': return "Wu";
                case '六': return "Liu";
                case '七': return "Qi";
                case '八': return "Ba";
                case '九': return "Jiu";
                default: return null;
            }
        }

        private static int ChineseSmallNumeral(char c)
        {
            // Zero means "not a numeral" and is what callers test for; two different characters
            // both map to 2.
            switch (c)
            {
                case '一': return 1;
                case '两': case '二': return 2;
                case '三': return 3;
                case '四': return 4;
                case '五': return 5;
                case '六': return 6;
                case '七': return 7;
                case '八': return 8;
                case '九': return 9;
                case '十': return 10;
                case '百': return 100;
                case '千': return 1000;
                default: return 0;
            }
        }

        private static bool IsClassifier(char c)
        {
            // A fixed set of classifiers; only these let a preceding numeral or ASCII digit absorb
            // the character.
            switch (c)
            {
                case '个': case '件': case '份': case '位': case '只': case '名':
                case '尊': case '座': case '张': case '把': case '朵': case '条':
                case '枚': case '柄': case '株': case '颗':
                    return true;
                default:
                    return false;
            }
        }

        private static bool EndsWithDigitOrSpaceAfterDigit(StringBuilder sb)
        {
            // Trailing spaces are skipped before the test, so output ending in "Level 3 " counts
            // as ending in a digit.
            int last = sb.Length - 1;
            while (last >= 0 && sb[last] == ' ')
            {
                last--;
            }

            return last >= 0 && sb[last] >= '0' && sb[last] <= '9';
        }

        private static bool IsClauseDelimiter(char c)
        {
            // Only the full-width comma, semicolon, period, exclamation and question marks split
            // clauses; the colon and enumeration comma do not.
            return c == '，' || c == '；' || c == '。' || c == '！' || c == '？';
        }

        private static int CountHan(string s)
        {
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (IsHan(s[i]))
                {
                    n++;
                }
            }

            return n;
        }

        private static bool IsHan(char c)
        {
            // Only the basic CJK Unified Ideographs block U+4E00–U+9FFF counts; extension blocks,
            // including characters written as surrogate pairs, are not seen as Han.
            return c >= 0x4E00 && c <= 0x9FFF;
        }

        private static bool IsAsciiWordChar(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
        }

        private static char NormalizeFullWidthPunctuation(char c)
        {
            // '\0' means "no mapping" and callers test for it; the middle dot becomes a space.
            switch (c)
            {
                case '，': return ',';
                case '。': return '.';
                case '：': return ':';
                case '；': return ';';
                case '！': return '!';
                case '？': return '?';
                case '（': return '(';
                case '）': return ')';
                case '【': return '[';
                case '】': return ']';
                case '、': return ',';
                case '“': case '”': case '「': case '」': case '『': case '』': return '"';
                case '‘': case '’': return '\'';
                case '《': return '<';
                case '》': return '>';
                case '·': return ' ';
                default: return '\0';
            }
        }

        // A segment that only opens/closes an inline color or size tag (no Han characters)
        // is markup, not prose to translate or segment as words.
        private static bool IsMarkupTag(string s, int start, int end)
        {
            // At least one character must lie between the brackets, so "[]" or "<>" is not treated
            // as a tag.
            if (end <= start + 1)
            {
                return false;
            }

            for (int k = start + 1; k < end; k++)
            {
                if (IsHan(s[k]))
                {
                    return false;
                }
            }

            return true;
        }

        private static string ReplaceWholePhraseIgnoreCase(string input, string phrase, string replacement)
        {
            int start = 0;
            // Boundary test: a hit with a letter or digit beside it is skipped, so "cat" inside
            // "concat" stays. After a replacement the search resumes past the inserted text, so a
            // replacement containing the phrase is not replaced again.
            while (start <= input.Length - phrase.Length)
            {
                int idx = input.IndexOf(phrase, start, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    break;
                }

                bool leftBoundary = idx == 0 || !char.IsLetterOrDigit(input[idx - 1]);
                int end = idx + phrase.Length;
                bool rightBoundary = end >= input.Length || !char.IsLetterOrDigit(input[end]);

                if (leftBoundary && rightBoundary)
                {
                    input = input.Substring(0, idx) + replacement + input.Substring(end);
                    start = idx + replacement.Length;
                }
                else
                {
                    start = idx + 1;
                }
            }

            return input;
        }
    }
}
