/*
 * Holds a contextual rule's scope, label, purpose and culture note, and turns a matched rule plus
 * any leftover suffix into the label shown on a control. RuleMatch.GetLabel keeps a Latin suffix
 * after the rule label, keeps only a version token from a suffix that contains Han characters, and
 * otherwise returns the bare rule label.
 */
using System;
using System.Text.RegularExpressions;

namespace RALNONO.ContextualEnglish
{
    internal sealed class ContextRule
    {
        internal ContextRule(ContextualScope scope, bool prefixMatch, string contextualLabel,
            string purpose, string cultureNote)
        {
            Scope = scope;
            PrefixMatch = prefixMatch;
            ContextualLabel = contextualLabel;
            Purpose = purpose;
            CultureNote = cultureNote;
        }
        internal ContextualScope Scope { get; private set; }
        internal bool PrefixMatch { get; private set; }
        internal string ContextualLabel { get; private set; }
        internal string Purpose { get; private set; }
        internal string CultureNote { get; private set; }
    }

    internal sealed class RuleMatch
    {
        /// <summary>
        /// Matches an optional v or V, then a dotted number of at least two parts, then an optional
        /// percent sign; for example "V 1.2" matches, and the space removal below turns it into
        /// "V1.2".
        /// </summary>
        private static readonly Regex VersionToken =
            new Regex("(?:[vV]\\s*)?\\d+(?:\\.\\d+)+(?:%)?", RegexOptions.Compiled);

        internal RuleMatch(ContextRule rule, string suffix) { Rule = rule; Suffix = suffix; }
        internal ContextRule Rule { get; private set; }
        internal string Suffix { get; private set; }

        internal string GetLabel()
        {
            // An empty rule label yields an empty string, which callers treat as "keep the
            // incoming text".
            if (string.IsNullOrEmpty(Rule.ContextualLabel)) return string.Empty;
            if (string.IsNullOrEmpty(Suffix)) return Rule.ContextualLabel;

            // A Chinese suffix is dropped, keeping only a version number if it has one.
            if (TextUtilities.ContainsHan(Suffix))
            {
                var version = VersionToken.Match(Suffix);
                if (version.Success)
                    return Rule.ContextualLabel + " " + version.Value.Replace(" ", string.Empty);
                return Rule.ContextualLabel;
            }

            // A suffix made only of punctuation or spaces adds nothing, so the label is returned
            // alone: suffix " -" gives just the label, while "2" gives the label plus " 2".
            bool needsSeparator = false;
            foreach (char ch in Suffix) if (char.IsLetterOrDigit(ch)) { needsSeparator = true; break; }
            return needsSeparator ? Rule.ContextualLabel + " " + Suffix : Rule.ContextualLabel;
        }
    }
}
