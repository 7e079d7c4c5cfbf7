/*
 * Runs as a separate worker process that translates text containing Han characters into another
 * language with a Marian encoder-decoder model through ONNX Runtime, and serves requests over a
 * named pipe. Main parses arguments, builds one MarianOnnxTranslator and then either runs a
 * self-test or warms the model and loops, accepting one pipe client at a time. Each request goes
 * through TranslateText, which splits it into lines. For each line, TranslateSingleLine swaps
 * markup, slots and glossary terms for sentinel tokens, runs RunGreedyDecode under a lock,
 * restores the sentinels, applies post-fixes and cleans the text. The sessions and glossary lists
 * are loaded once in the constructor and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RALNONO.OfflineTranslator
{
    /// <summary>
    /// Owns the tokenizer, the two ONNX sessions and the glossary tables loaded from one model
    /// directory. Dispose releases both sessions.
    /// </summary>
    internal sealed class MarianOnnxTranslator : IDisposable
    {
        /// <summary>
        /// The 27 placeholder tokens that stand in for protected text while the model runs. They
        /// are handed out in array order, so within one line an earlier entry is always allocated
        /// before a later one.
        /// </summary>
        private static readonly string[] AtomicSentinels = new string[]
        {
            "K1", "K2", "K3", "K4", "K5", "K6", "K7", "K8", "K9", "K11",
            "K12", "K13", "K14", "K15", "K16", "K17", "K18", "K19", "K21",
            "K22", "K23", "K24", "K25", "K26", "K27", "K28", "K29"
        };

        /// <summary>
        /// Matches a whole paired span, meaning a color tag, a keycode tag or a font tag, together
        /// with its content. Each alternative fills its own three groups: 1–3, 4–6 or 7–9 for open,
        /// content and close. Color and keycode content may not contain '[', so a span with nested
        /// bracket tags does not match as a pair.
        /// </summary>
        private static readonly Regex PairedMarkupSpanRegex = new Regex(
            @"(\[color\\?=[^\]]+\])([^\[]*)(\[/color\])|" +
            @"(\[keycode\])([^\[]*)(\[/keycode\])|" +
            @"(<font[^>]*>)(.*?)(</font>)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches single items that must pass through untranslated: numbered format slots such as
        /// {0} or {1:N2}, br/img/input tags, open or close HTML-style tags for a fixed set of
        /// names, and open or close bracket tags for a fixed set of names.
        /// </summary>
        private static readonly Regex StandaloneTagOrSlotRegex = new Regex(
            @"(\{[0-9]+(?::[^\}]*)?\}|" +
            @"<br\s*/?>|" +
            @"<img\b[^>]*>|" +
            @"<input\b[^>]*>|" +
            @"</?(?:a|p|b|i|u|s|font|span)\b[^>]*>|" +
            @"\[/?(?:size|color|b|i|u|s|sup|sub|url|img|align|keycode|temperature)(?:\\?=[^\]]+)?\])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// These shapes size the empty past-key/value tensors fed on the first decoder step and the
        /// view over the encoder output. They must agree with the dimensions the loaded model
        /// expects.
        /// </summary>
        private const int NumLayers = 6;
        private const int NumHeads = 8;
        private const int HeadDim = 64;
        private const int HiddenSize = 512;

        private readonly UnigramTokenizer _tokenizer;
        private readonly InferenceSession _encoder;
        private readonly InferenceSession _decoder;
        /// <summary>
        /// Source term to fixed target text pairs, sorted longest key first after loading. Each
        /// term found in a line is locked behind a sentinel so the model never sees it.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _glossaryLocks =
            new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Case-insensitive whole-phrase replacements applied to the model's output, in file order.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _postFixes =
            new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Serializes access to the two sessions and the decoding loop.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Loads the vocabulary, encoder and decoder from fixed file names in modelDir. The
        /// glossary file is optional. Either session constructor throws if its model file is
        /// missing.
        /// </summary>
        internal MarianOnnxTranslator(string modelDir)
        {
            var vocab = Path.Combine(modelDir, "vocab.tsv");
            var encoderModel = Path.Combine(modelDir, "encoder_model_quantized.onnx");
            var decoderModel = Path.Combine(modelDir, "decoder_model_merged_quantized.onnx");
            var locks = Path.Combine(modelDir, "glossary-locks.tsv");

            _tokenizer = UnigramTokenizer.Load(vocab);

            var onnxOptions = new SessionOptions();
            // Keep CPU overhead modest so the game remains responsive.
            onnxOptions.IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
            onnxOptions.InterOpNumThreads = 1;
            onnxOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

            _encoder = new InferenceSession(encoderModel, onnxOptions);
            _decoder = new InferenceSession(decoderModel, onnxOptions);

            if (File.Exists(locks))
            {
                // Rows are tab-separated. Blank lines and lines starting with '#' are skipped. A
                // row "post<TAB>from<TAB>to" becomes a post-fix. Any other row with at least two
                // columns becomes a glossary lock.
                foreach (var rawLine in File.ReadAllLines(locks, Encoding.UTF8))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    var parts = rawLine.Split('\t');
                    if (parts.Length >= 3 && parts[0].Equals("post", StringComparison.OrdinalIgnoreCase))
                    {
                        _postFixes.Add(new KeyValuePair<string, string>(parts[1].Trim(), parts[2].Trim()));
                        continue;
                    }

                    if (parts.Length >= 2 && parts[0].Length >= 2 && parts[1].Length >= 1)
                        _glossaryLocks.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()));
                }

                // Longest keys go first, so a long term is replaced before a shorter term it
                // contains can split it. For example, a three-character term is replaced before a
                // one-character term that appears inside it.
                _glossaryLocks.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            }
        }

        /// <summary>
        /// Null, empty or Han-free input comes back unchanged. Otherwise every line is translated
        /// separately, and the newline layout is kept, with every line break written back as a
        /// single '\n'.
        /// </summary>
        internal string TranslateText(string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;

            if (!ContainsHan(source))
                return source;

            // The model is trained on single sentences. Preserve newlines by translating
            // each line independently.
            var normalized = source.Replace("\r\n", "\n").Replace('\r', '\n');
            if (normalized.IndexOf('\n') >= 0)
            {
                var lines = normalized.Split('\n');
                var builder = new StringBuilder(normalized.Length * 2);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0) builder.Append('\n');
                    var line = lines[i];
                    // Lines without Han, including empty lines, are copied verbatim. This keeps
                    // blank lines and pure-markup lines intact.
                    builder.Append(ContainsHan(line) ? TranslateSingleLine(line, 0) : line);
                }

                return builder.ToString();
            }

            return TranslateSingleLine(normalized, 0);
        }

        /// <summary>
        /// Translates one line. Depth limits how far nested wrappers and paired spans recurse. The
        /// result is built from the trimmed text, so leading and trailing whitespace of a
        /// translated line is not kept.
        /// </summary>
        private string TranslateSingleLine(string line, int depth)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || !ContainsHan(trimmed))
                return line;

            // True wrapper in one line: [color=#...]Label[/color].
            // Strip the wrapper, translate the inner span, then reattach it.
            string wrapperOpen, wrapperClose, inner;
            // For "[color=#FF0000]X[/color]", only X is translated, and the tags are glued back
            // unchanged. Up to three nested wrappers are unwrapped.
            if (depth < 3 && TryUnwrapOuterMarkup(trimmed, out wrapperOpen, out inner, out wrapperClose))
            {
                return wrapperOpen + TranslateSingleLine(inner, depth + 1) + wrapperClose;
            }

            // Sentinel-to-original pairs recorded for this line only. Nested calls keep their own
            // list and restore it before they return.
            var activeLocks = new List<KeyValuePair<string, string>>();
            int sentinelCursor = 0;
            // Hands out the next sentinel that does not already occur in the line, so a restore
            // cannot overwrite text that was there to begin with. Padding with spaces makes the
            // sentinel a separate word for the tokenizer. Once all 27 are used, the value is
            // returned as is and goes to the model as plain text.
            Func<string, string> allocSentinel = delegate (string replacementValue)
            {
                while (sentinelCursor < AtomicSentinels.Length)
                {
                    var s = AtomicSentinels[sentinelCursor++];
                    if (trimmed.IndexOf(s, StringComparison.Ordinal) < 0)
                    {
                        activeLocks.Add(new KeyValuePair<string, string>(s, replacementValue));
                        return " " + s + " ";
                    }
                }

                // No free sentinel left: keep the value inline.
                return replacementValue;
            };

            // For a paired span, the content is translated first when it holds Han and depth is
            // under 2. The whole span, with its tags and translated content, is then locked behind
            // one sentinel. The model therefore never sees the tags or has to reorder them.
            var shielded = PairedMarkupSpanRegex.Replace(trimmed, delegate (Match m)
            {
                var open = m.Groups[1].Success ? m.Groups[1].Value : (m.Groups[4].Success ? m.Groups[4].Value : m.Groups[7].Value);
                var content = m.Groups[2].Success ? m.Groups[2].Value : (m.Groups[5].Success ? m.Groups[5].Value : m.Groups[8].Value);
                var close = m.Groups[3].Success ? m.Groups[3].Value : (m.Groups[6].Success ? m.Groups[6].Value : m.Groups[9].Value);
                var translatedContent = depth < 2 && ContainsHan(content) ? TranslateSingleLine(content, depth + 1) : content;
                return allocSentinel(open + translatedContent + close);
            });

            // This runs after the paired pass, so tags already inside a locked span are not
            // matched again. The sentinels left by that pass contain no markup, so they are not
            // matched either.
            shielded = StandaloneTagOrSlotRegex.Replace(shielded, delegate (Match m)
            {
                return allocSentinel(m.Value);
            });

            // Only glossary terms stop once 20 locks are active. Tags and slots are limited only
            // by the 27 sentinels. Every occurrence of a term shares one sentinel, because Replace
            // swaps all of them at once.
            for (int i = 0; i < _glossaryLocks.Count && activeLocks.Count < 20; i++)
            {
                var term = _glossaryLocks[i].Key;
                if (shielded.IndexOf(term, StringComparison.Ordinal) >= 0)
                {
                    var s = allocSentinel(_glossaryLocks[i].Value);
                    shielded = shielded.Replace(term, s);
                }
            }

            string output;
            // If locking removed every Han character, for example when the whole line was one
            // glossary term, the model is skipped. The sentinels are then restored straight away.
            if (!ContainsHan(shielded))
            {
                output = shielded;
            }
            else
            {
                lock (_sync)
                {
                    output = RunGreedyDecode(shielded);
                }
            }

            // Restoring runs in reverse allocation order, so a later sentinel such as K11 is
            // replaced before K1. Otherwise the K1 inside K11 would match first and leave a stray
            // '1'.
            for (int i = activeLocks.Count - 1; i >= 0; i--)
            {
                var sentinel = activeLocks[i].Key;
                var replacement = activeLocks[i].Value;
                // A sentinel glued to a following letter, digit or '[' is replaced with a trailing
                // space, so the restored value does not fuse with the next word. The plain replace
                // below then handles every other position. A '$' in the value is doubled, so the
                // regex inserts it literally.
                output = Regex.Replace(output, sentinel + "(?=[0-9A-Za-z\\[])", replacement.Replace("$", "$$") + " ");
                output = output.Replace(sentinel, replacement);
            }

            // The IndexOf test is only a cheap precheck. The real replacement also requires word
            // boundaries on both sides.
            for (int i = 0; i < _postFixes.Count; i++)
            {
                if (output.IndexOf(_postFixes[i].Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    output = ReplaceWholePhraseIgnoreCase(output, _postFixes[i].Key, _postFixes[i].Value);
            }

            // Cleaning compares against the trimmed source, which drives the period and
            // capitalization rules.
            return CleanOutput(output, trimmed);
        }

        /// <summary>
        /// Tokenizes the input, encodes it once, then feeds the decoder one token per step with
        /// key/value caches until the end marker or the step limit. The chosen token ids are
        /// returned as decoded text.
        /// </summary>
        private string RunGreedyDecode(string input)
        {
            var tokens = _tokenizer.Encode(input);
            int sourceLength = tokens.Length;
            if (sourceLength > 256)
            {
                // Marian can use 512 positions, but UI strings do not need that cost.
                var clipped = new long[256];
                // Input longer than 256 tokens keeps its first 255 and ends with the end marker. A
                // 300-token line is encoded as 255 tokens plus that marker.
                Array.Copy(tokens, clipped, 255);
                clipped[255] = UnigramTokenizer.EosTokenId;
                tokens = clipped;
                sourceLength = 256;
            }

            // One unpadded sequence, so the attention mask is all ones. The same mask is reused as
            // the decoder's encoder mask.
            var inputIds = new DenseTensor<long>(tokens, new[] { 1, sourceLength });
            var mask = new long[sourceLength];
            for (int i = 0; i < sourceLength; i++) mask[i] = 1L;
            var maskTensor = new DenseTensor<long>(mask, new[] { 1, sourceLength });

            var encoderInputs = new List<NamedOnnxValue>(2)
            {
                NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
                NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor)
            };

            float[] encoderFlat;
            using (var encoderOutput = _encoder.Run(encoderInputs))
            {
                // The encoder output is copied into a managed array so it stays usable after the
                // run results are disposed.
                encoderFlat = encoderOutput.First().AsTensor<float>().ToArray();
            }

            var encoderHidden = new DenseTensor<float>(encoderFlat, new[] { 1, sourceLength, HiddenSize });
            var pastKeys = new DenseTensor<float>[NumLayers];
            var pastValues = new DenseTensor<float>[NumLayers];
            var encoderKeys = new DenseTensor<float>[NumLayers];
            var encoderValues = new DenseTensor<float>[NumLayers];
            // Zero-length past tensors for the first step, when no cache exists yet.
            var emptyShape = new[] { 1, NumHeads, 0, HeadDim };
            for (int layer = 0; layer < NumLayers; layer++)
            {
                pastKeys[layer] = new DenseTensor<float>(new float[0], emptyShape);
                pastValues[layer] = new DenseTensor<float>(new float[0], emptyShape);
                encoderKeys[layer] = new DenseTensor<float>(new float[0], emptyShape);
                encoderValues[layer] = new DenseTensor<float>(new float[0], emptyShape);
            }

            // The step budget is three times the source length, kept between 24 and 128. A 5-token
            // source gets 24 steps, a 20-token source 60 steps, and a 50-token source 128 instead
            // of 150.
            int maxSteps = Math.Min(128, Math.Max(24, sourceLength * 3));
            var result = new List<int>(maxSteps);
            // Decoding always starts by feeding the pad token. That token and the unknown token are
            // never chosen as output.
            long nextToken = UnigramTokenizer.PadTokenId;

            for (int step = 0; step < maxSteps; step++)
            {
                var feeds = new List<NamedOnnxValue>(28);
                feeds.Add(NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(new[] { nextToken }, new[] { 1, 1 })));
                feeds.Add(NamedOnnxValue.CreateFromTensor("encoder_hidden_states", encoderHidden));
                feeds.Add(NamedOnnxValue.CreateFromTensor("encoder_attention_mask", maskTensor));
                // False only on step 0, which tells the merged decoder to compute fresh caches.
                // From step 1 on it uses the past tensors fed back from the previous step.
                feeds.Add(NamedOnnxValue.CreateFromTensor("use_cache_branch", new DenseTensor<bool>(new[] { step > 0 }, new[] { 1 })));

                for (int layer = 0; layer < NumLayers; layer++)
                {
                    feeds.Add(NamedOnnxValue.CreateFromTensor("past_key_values." + layer + ".decoder.key", pastKeys[layer]));
                    feeds.Add(NamedOnnxValue.CreateFromTensor("past_key_values." + layer + ".decoder.value", pastValues[layer]));
                    feeds.Add(NamedOnnxValue.CreateFromTensor("past_key_values." + layer + ".encoder.key", encoderKeys[layer]));
                    feeds.Add(NamedOnnxValue.CreateFromTensor("past_key_values." + layer + ".encoder.value", encoderValues[layer]));
                }

                using (var decoderOutput = _decoder.Run(feeds))
                {
                    // The outputs are read by position: logits at index 0, then four cache tensors
                    // per layer.
                    var outputs = decoderOutput.ToArray();
                    var logits = outputs[0].AsTensor<float>();
                    // The logits have the shape [1, 1, vocabulary]. The loop below scans the
                    // single new position.
                    int vocabSize = logits.Dimensions[2];
                    int best = 0;
                    float bestValue = float.NegativeInfinity;

                    // Greedy decoding with small repetition penalties; this prevents the model
                    // from looping on one token.
                    int last = result.Count >= 1 ? result[result.Count - 1] : -1;
                    // If the last two outputs are the same token, that token loses 6.0. Otherwise
                    // the last token loses 1.2. Because of the else-if, a token never gets both
                    // penalties.
                    int repeated = result.Count >= 2 && result[result.Count - 1] == result[result.Count - 2]
                        ? result[result.Count - 1]
                        : -1;

                    // Ties keep the lower token id, because only a strictly greater value replaces
                    // the current best.
                    for (int token = 0; token < vocabSize; token++)
                    {
                        if (token == UnigramTokenizer.UnkTokenId || token == UnigramTokenizer.PadTokenId)
                            continue;

                        var value = logits[0, 0, token];
                        if (token == repeated) value -= 6.0f;
                        else if (token == last) value -= 1.2f;

                        if (value > bestValue)
                        {
                            bestValue = value;
                            best = token;
                        }
                    }

                    // Choosing the end marker ends decoding, and it is never added to the result.
                    if (best == UnigramTokenizer.EosTokenId)
                        break;

                    result.Add(best);
                    nextToken = best;

                    // For layer L, the decoder key/value are at 1+4L and 2+4L, and the encoder
                    // key/value at 3+4L and 4+4L. Layer 2, for example, reads 9, 10, 11 and 12.
                    for (int layer = 0; layer < NumLayers; layer++)
                    {
                        var keyIndex = 1 + (layer * 4);
                        var valueIndex = 2 + (layer * 4);

                        var decoderKey = outputs[keyIndex].AsTensor<float>();
                        var decoderValue = outputs[valueIndex].AsTensor<float>();
                        // Each cache is copied into a new managed tensor because the run results
                        // are disposed at the end of this using block.
                        pastKeys[layer] = new DenseTensor<float>(decoderKey.ToArray(), decoderKey.Dimensions.ToArray());
                        pastValues[layer] = new DenseTensor<float>(decoderValue.ToArray(), decoderValue.Dimensions.ToArray());

                        // The encoder cross-attention cache depends only on the encoder output. It
                        // is captured once from step 0 and reused for every later step.
                        if (step == 0)
                        {
                            var encKeyIndex = 3 + (layer * 4);
                            var encValueIndex = 4 + (layer * 4);
                            var encoderStepKey = outputs[encKeyIndex].AsTensor<float>();
                            var encoderStepValue = outputs[encValueIndex].AsTensor<float>();
                            encoderKeys[layer] = new DenseTensor<float>(encoderStepKey.ToArray(), encoderStepKey.Dimensions.ToArray());
                            encoderValues[layer] = new DenseTensor<float>(encoderStepValue.ToArray(), encoderStepValue.Dimensions.ToArray());
                        }
                    }
                }
            }

            return _tokenizer.Decode(result);
        }

        /// <summary>
        /// Builds the final string in one pass, then trims it and applies two label rules based on
        /// the source. Example: "hello , 你 world ." becomes "hello, world.".
        /// </summary>
        private static string CleanOutput(string text, string original)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Drop stray Han characters, collapse spaces and remove spaces before common
            // ASCII punctuation.
            var builder = new StringBuilder(text.Length);
            bool pendingSpace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (IsHan(c))
                    continue;

                if (c == ' ')
                {
                    // Leading spaces are dropped, and a run of spaces becomes one. Because a
                    // skipped Han character does not reset pendingSpace, "a 你 b" becomes "a b".
                    if (builder.Length > 0 && !pendingSpace)
                    {
                        builder.Append(' ');
                        pendingSpace = true;
                    }
                    continue;
                }

                if (c == ',' || c == '.' || c == '!' || c == '?' || c == ';' || c == ':')
                {
                    // Only the single space left by the collapsing above can sit before the mark,
                    // so removing one character is enough.
                    if (builder.Length > 0 && builder[builder.Length - 1] == ' ')
                        builder.Length--;
                }

                builder.Append(c);
                pendingSpace = false;
            }

            var cleaned = builder.ToString().Trim();

            // Do not add sentence-ending periods to compact UI labels. A translated label should
            // not become writing when the original was short and had no punctuation.
            bool sourceHasSentenceEnd = original.EndsWith("。", StringComparison.Ordinal)
                || original.EndsWith(".", StringComparison.Ordinal)
                || original.EndsWith("！", StringComparison.Ordinal)
                || original.EndsWith("!", StringComparison.Ordinal)
                || original.EndsWith("？", StringComparison.Ordinal)
                || original.EndsWith("?", StringComparison.Ordinal);
            // For example, a 3-character source with no end mark translated as "Input box."
            // becomes "Input box". A trailing "..." is kept.
            if (!sourceHasSentenceEnd && original.Length <= 42
                && cleaned.EndsWith(".", StringComparison.Ordinal)
                && !cleaned.EndsWith("...", StringComparison.Ordinal))
            {
                cleaned = cleaned.Substring(0, cleaned.Length - 1).TrimEnd();
            }

            // Capitalize the first letter when the original text starts with a Han character,
            // ignoring leading markup tags.
            if (cleaned.Length > 0 && char.IsLower(cleaned[0]) && IsHan(FirstNonTagChar(original)))
                cleaned = char.ToUpperInvariant(cleaned[0]) + cleaned.Substring(1);

            return cleaned;
        }

        /// <summary>
        /// Replaces each case-insensitive match that is not touching a letter or digit on either
        /// side. Searching resumes after the inserted text, so the replacement is never rescanned.
        /// In "ok, book ok" with phrase "ok", the matches at 0 and 9 are replaced, but the one
        /// inside "book" is skipped and the search moves on by one character.
        /// </summary>
        private static string ReplaceWholePhraseIgnoreCase(string input, string phrase, string replacement)
        {
            int start = 0;
            while (start <= input.Length - phrase.Length)
            {
                int index = input.IndexOf(phrase, start, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                    break;

                bool leftBound = index == 0 || !char.IsLetterOrDigit(input[index - 1]);
                int end = index + phrase.Length;
                bool rightBound = end >= input.Length || !char.IsLetterOrDigit(input[end]);
                if (leftBound && rightBound)
                {
                    input = input.Substring(0, index) + replacement + input.Substring(end);
                    start = index + replacement.Length;
                }
                else
                {
                    start = index + 1;
                }
            }

            return input;
        }

        /// <summary>
        /// Skips whitespace and bracket or angle tags whose closing character is at most 48
        /// characters away. An opener without a close in that range counts as an ordinary
        /// character. Returns '\0' if nothing else is found.
        /// </summary>
        private static char FirstNonTagChar(string s)
        {
            int position = 0;
            while (position < s.Length)
            {
                if (s[position] == '[' || s[position] == '<')
                {
                    char closeChar = s[position] == '[' ? ']' : '>';
                    int end = s.IndexOf(closeChar, position + 1);
                    if (end > position && end - position <= 48)
                    {
                        position = end + 1;
                        continue;
                    }
                }

                if (!char.IsWhiteSpace(s[position]))
                    return s[position];

                position++;
            }

            return '\0';
        }

        /// <summary>
        /// Succeeds only when the whole string is one [color=…]…[/color] pair. "[color=a]X[/color]
        /// and [color=b]Y[/color]" is rejected because the body between the first ']' and the final
        /// close tag still contains "[/color]".
        /// </summary>
        private static bool TryUnwrapOuterMarkup(string s, out string openTag, out string inner, out string closeTag)
        {
            openTag = null;
            inner = null;
            closeTag = null;

            // Generic same-line [color] wrapper only.
            if (s.Length < 8)
                return false;

            if (s.StartsWith("[color=", StringComparison.OrdinalIgnoreCase)
                && s.EndsWith("[/color]", StringComparison.OrdinalIgnoreCase))
            {
                var firstClose = s.IndexOf(']');
                // The first ']' must come after the "[color=" prefix and before the 8-character
                // close tag, so the body length is never negative. The body may be empty.
                if (firstClose > 6 && firstClose < s.Length - 8)
                {
                    var body = s.Substring(firstClose + 1, s.Length - firstClose - 1 - 8);
                    if (body.IndexOf("[/color]", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        openTag = s.Substring(0, firstClose + 1);
                        inner = body;
                        closeTag = s.Substring(s.Length - 8);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Han here means only the block U+4E00–U+9FFF. CJK punctuation such as '。' does not count,
        /// so a string made only of punctuation is not translated.
        /// </summary>
        private static bool ContainsHan(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (IsHan(s[i]))
                    return true;
            }

            return false;
        }

        private static bool IsHan(char c)
        {
            return c >= 0x4E00 && c <= 0x9FFF;
        }

        public void Dispose()
        {
            _encoder.Dispose();
            _decoder.Dispose();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Exit codes are 2 when the model directory is missing, 3 to 5 for self-test failures, and
        /// 0 for a passed self-test or a QUIT request.
        /// </summary>
        private static int Main(string[] args)
        {
            string pipeName = null;
            string modelDir = null;
            int parentPid = -1;
            bool selfTest = false;

            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.Equals("--self-test", StringComparison.OrdinalIgnoreCase))
                {
                    selfTest = true;
                    continue;
                }

                // A flag that is the last argument, with no value after it, is ignored. A
                // --parent-pid value that does not parse leaves parentPid as 0 and turns the
                // watchdog off.
                if (arg.Equals("--pipe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    pipeName = args[++i];
                    continue;
                }

                if (arg.Equals("--model-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    modelDir = args[++i];
                    continue;
                }

                if (arg.Equals("--parent-pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    int.TryParse(args[++i], out parentPid);
            }

            // Without --model-dir, the code looks for OfflineModel next to the executable, then in
            // its parent directory.
            if (string.IsNullOrEmpty(modelDir))
            {
                var assemblyDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                var sibling = Path.Combine(assemblyDirectory, "OfflineModel");
                if (!Directory.Exists(sibling))
                    sibling = Path.GetFullPath(Path.Combine(assemblyDirectory, "..\\OfflineModel"));
                modelDir = sibling;
            }

            if (!Directory.Exists(modelDir))
            {
                Console.Error.WriteLine("OfflineModel directory not found: " + modelDir);
                return 2;
            }

            using (var translator = new MarianOnnxTranslator(modelDir))
            {
                if (selfTest)
                {
                    // Each probe must translate to non-blank text with no Han left. Probe 5 must
                    // also keep its [size=10] wrapper and its newline.
                    var probes = new string[]
                    {
                        "这也是一个[color=#FF0000]Label[/color]",
                        "这是一个Label",
                        "输入框",
                        "啊啊啊",
                        "点击此按钮可立即清理全图所有垃圾与灰烬。",
                        "演示经历。\n[size=10][color=#D06508]巧匠[/color]技能提升。\n初始物资增添[color=#D06508]稀有材料[/color]。[/size]"
                    };

                    for (int i = 0; i < probes.Length; i++)
                    {
                        var translated = translator.TranslateText(probes[i]);
                        if (string.IsNullOrWhiteSpace(translated))
                        {
                            Console.Error.WriteLine("Self-test empty output on probe " + i);
                            return 3;
                        }

                        for (int c = 0; c < translated.Length; c++)
                        {
                            if (translated[c] >= 0x4E00 && translated[c] <= 0x9FFF)
                            {
                                Console.Error.WriteLine("Self-test residual Han on probe " + i + ": " + translated);
                                return 4;
                            }
                        }

                        if (i == 5)
                        {
                            if (!translated.Contains("[size=10]") || !translated.Contains("[/size]") || !translated.Contains("\n"))
                            {
                                Console.Error.WriteLine("Self-test BBCode/newline preservation failed on probe 5: " + translated);
                                return 5;
                            }
                        }

                        Console.WriteLine(probes[i] + " => " + translated);
                    }

                    return 0;
                }

                // With parent PID 1234 the pipe is "ralnono-offline-mt-1234". Without a positive
                // PID it is the fixed default name.
                if (string.IsNullOrEmpty(pipeName))
                    pipeName = parentPid > 0 ? "ralnono-offline-mt-" + parentPid : "ralnono-offline-mt-default";

                if (parentPid > 0)
                    StartParentWatchdog(parentPid);

                // Warm up both ONNX models once before the game enters its first menu.
                // This turns the first player-visible translation into warm inference.
                translator.TranslateText("测试");

                // The same security object is reused for every new server instance.
                var security = CreateCurrentUserPipeSecurity();
                var encoding = new UTF8Encoding(false);

                while (true)
                {
                    try
                    {
                        // One server instance exists at a time, and each serves one client until
                        // it disconnects. Disposing it at the end of the using lets the loop open
                        // a fresh instance.
                        using (var server = new NamedPipeServerStream(
                            pipeName,
                            PipeDirection.InOut,
                            4,
                            PipeTransmissionMode.Byte,
                            PipeOptions.None,
                            8192,
                            8192,
                            security))
                        {
                            server.WaitForConnection();
                            using (var reader = new StreamReader(server, encoding, false, 4096, true))
                            using (var writer = new StreamWriter(server, encoding, 4096, true) { AutoFlush = true })
                            {
                                string line;
                                // The protocol is line based. "PING" gets "PONG", "QUIT" ends the
                                // process, and "T<TAB>" plus base64 UTF-8 text gets "O<TAB>" plus
                                // base64 of the translation. Any other line is ignored without a
                                // reply.
                                while ((line = reader.ReadLine()) != null)
                                {
                                    if (line.Equals("PING", StringComparison.Ordinal))
                                    {
                                        writer.WriteLine("PONG");
                                        continue;
                                    }

                                    if (line.Equals("QUIT", StringComparison.Ordinal))
                                        return 0;

                                    if (!line.StartsWith("T\t", StringComparison.Ordinal))
                                        continue;

                                    var encoded = line.Substring(2);
                                    // Bad base64 throws, and the catch below drops the whole
                                    // connection, not just this request.
                                    var decoded = encoding.GetString(Convert.FromBase64String(encoded));
                                    var translated = translator.TranslateText(decoded) ?? string.Empty;
                                    var responseEncoded = Convert.ToBase64String(encoding.GetBytes(translated));
                                    writer.WriteLine("O\t" + responseEncoded);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Never crash because of an invalid request or a broken connection;
                        // wait briefly and accept the next client.
                        Thread.Sleep(50);
                    }
                }
            }
        }

        /// <summary>
        /// On Windows, the pipe gets a single allow rule: full control for the current user's SID.
        /// </summary>
        private static PipeSecurity CreateCurrentUserPipeSecurity()
        {
            // Off Windows the pipe is a Unix socket, already owner-only, and there is no Windows
            // identity to name.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            var security = new PipeSecurity();
            var sid = WindowsIdentity.GetCurrent().User;
            if (sid != null)
            {
                security.AddAccessRule(new PipeAccessRule(
                    sid,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }

            return security;
        }

        /// <summary>
        /// A background thread polls the parent every 500 ms. It ends the process when the parent
        /// has exited or cannot be opened by PID. As a background thread it does not keep the
        /// process alive by itself.
        /// </summary>
        private static void StartParentWatchdog(int parentPid)
        {
            var watchdog = new Thread(delegate ()
            {
                try
                {
                    var parent = Process.GetProcessById(parentPid);
                    while (!parent.HasExited) Thread.Sleep(500);
                }
                catch
                {
                    // Parent already exited or PID is not visible; either way this worker must not live.
                }

                Environment.Exit(0);
            })
            {
                IsBackground = true,
                Name = "RALNONOParentWatchdog"
            };
            watchdog.Start();
        }
    }
}
