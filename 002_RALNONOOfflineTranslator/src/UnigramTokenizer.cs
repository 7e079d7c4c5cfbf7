/*
 * Turns text into arrays of token ids and back again, using a vocabulary read from a tab-separated
 * file. For each whitespace-separated word, it picks the split into pieces with the highest total
 * score, using dynamic programming. Load must run first. It fills the piece map that Encode
 * searches, the id map that Decode reads, and the longest piece length that limits Encode's
 * search. Encode always ends its output with the end-of-sequence id. Decode drops special ids and
 * turns the word-start marker back into spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RALNONO.OfflineTranslator
{
    internal sealed class UnigramTokenizer
    {
        internal const int PadTokenId = 65000;
        internal const int EosTokenId = 0;
        internal const int UnkTokenId = 1;
        /// <summary>
        /// Encode puts this marker before every word, and Decode replaces it with a space.
        /// </summary>
        private const char MetaSpace = '\u2581';

        private struct PieceEntry
        {
            internal int Id;
            internal float Score;
        }

        private readonly Dictionary<string, PieceEntry> _sourcePieces =
            new Dictionary<string, PieceEntry>(65536, StringComparer.Ordinal);
        private readonly Dictionary<int, string> _idToPiece = new Dictionary<int, string>(65536);
        /// <summary>
        /// This is the longest encodable piece, so Encode never tries a substring longer than this
        /// from any position.
        /// </summary>
        private int _maxPieceLength = 1;

        /// <summary>
        /// A line is used only if it has at least three tab-separated fields (id, score, escaped
        /// piece) and its id parses. Every such line goes into the id map for decoding, but only
        /// lines with a non-empty, parsable score become pieces for encoding. A later line with the
        /// same id or piece replaces the earlier one.
        /// </summary>
        internal static UnigramTokenizer Load(string vocabTsvPath)
        {
            var tok = new UnigramTokenizer();
            var lines = File.ReadAllLines(vocabTsvPath, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                var parts = line.Split('\t');
                if (parts.Length < 3) continue;
                int id;
                if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    continue;
                string piece = Unescape(parts[2]);
                tok._idToPiece[id] = piece;
                float score;
                if (parts[1].Length > 0 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out score))
                {
                    tok._sourcePieces[piece] = new PieceEntry { Id = id, Score = score };
                    if (piece.Length > tok._maxPieceLength) tok._maxPieceLength = piece.Length;
                }
            }
            return tok;
        }

        internal long[] Encode(string text)
        {
            // Empty or whitespace-only input encodes to just the end-of-sequence id.
            if (string.IsNullOrWhiteSpace(text))
                return new long[] { EosTokenId };

            text = text.Trim().Normalize(NormalizationForm.FormKC);
            // An empty separator array makes Split break on any whitespace.
            var words = text.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            var ids = new List<long>(text.Length + 4);
            for (int w = 0; w < words.Length; w++)
            {
                var word = MetaSpace + words[w];
                int n = word.Length;
                // best[k] is the top score for the first k characters. back[k] is where the last
                // piece of that path starts, and backId[k] is that piece's id.
                var best = new float[n + 1];
                var back = new int[n + 1];
                var backId = new int[n + 1];
                for (int k = 1; k <= n; k++)
                {
                    best[k] = float.NegativeInfinity;
                    back[k] = -1;
                    backId[k] = UnkTokenId;
                }
                best[0] = 0f;
                for (int end = 0; end < n; end++)
                {
                    // This skips positions that no path has reached yet.
                    if (float.IsInfinity(best[end]) && best[end] < 0f) continue;
                    int maxEnd = Math.Min(n, end + _maxPieceLength);
                    bool matched = false;
                    for (int b = end + 1; b <= maxEnd; b++)
                    {
                        var sub = word.Substring(end, b - end);
                        PieceEntry entry;
                        if (_sourcePieces.TryGetValue(sub, out entry))
                        {
                            matched = true;
                            float cand = best[end] + entry.Score;
                            if (cand > best[b])
                            {
                                best[b] = cand;
                                back[b] = end;
                                backId[b] = entry.Id;
                            }
                        }
                    }
                    // When no vocabulary piece starts here, one character becomes an unknown token
                    // at a penalty of 20. A surrogate pair counts as one character here, so the
                    // path jumps two positions.
                    if (!matched)
                    {
                        int charLen = char.IsHighSurrogate(word[end]) && end + 1 < n && char.IsLowSurrogate(word[end + 1])
                            ? 2 : 1;
                        float cand = best[end] - 20f;
                        if (cand > best[end + charLen])
                        {
                            best[end + charLen] = cand;
                            back[end + charLen] = end;
                            backId[end + charLen] = UnkTokenId;
                        }
                    }
                }
                var wordIds = new List<int>(n);
                // This walks back from the end of the word to position 0. For example, with "▁ab",
                // "▁a" scoring -1, "b" scoring -2 and "▁ab" scoring -4: best[3] is -3 through
                // position 2, which beats -4, so the result is [▁a, b]. If the end was never
                // reached, back[n] is -1 and the word adds no ids.
                for (int p = n; p > 0 && back[p] >= 0; p = back[p])
                    wordIds.Add(backId[p]);
                wordIds.Reverse();
                for (int k = 0; k < wordIds.Count; k++)
                    ids.Add(wordIds[k]);
            }
            ids.Add(EosTokenId);
            return ids.ToArray();
        }

        internal string Decode(IList<int> tokenIds)
        {
            if (tokenIds == null || tokenIds.Count == 0) return string.Empty;
            var sb = new StringBuilder(tokenIds.Count * 5);
            for (int i = 0; i < tokenIds.Count; i++)
            {
                int id = tokenIds[i];
                // End-of-sequence, pad and unknown ids add nothing, and neither do ids missing
                // from the map.
                if (id == EosTokenId || id == PadTokenId) continue;
                if (id == UnkTokenId) continue;
                string piece;
                if (_idToPiece.TryGetValue(id, out piece))
                {
                    sb.Append(piece);
                }
            }
            // Trimming removes the space that comes from the first word's marker.
            return sb.ToString().Replace(MetaSpace, ' ').Trim();
        }

        /// <summary>
        /// Only \n, \r, \t and \\ are converted. Any other backslash, including one at the very
        /// end, is kept as it is.
        /// </summary>
        private static string Unescape(string raw)
        {
            if (raw.IndexOf('\\') < 0) return raw;
            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char d = raw[i + 1];
                    if (d == 'n') { sb.Append('\n'); i++; continue; }
                    if (d == 'r') { sb.Append('\r'); i++; continue; }
                    if (d == 't') { sb.Append('\t'); i++; continue; }
                    if (d == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
