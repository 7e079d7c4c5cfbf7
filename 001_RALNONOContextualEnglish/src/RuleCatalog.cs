/*
 * Loads tab-separated label rules and looks them up by UI scope. Exact rules go into one
 * case-insensitive dictionary keyed by scope plus normalized alias. Prefix rules go into a list
 * sorted longest alias first, so the first prefix that matches is the most specific one.
 * FindForScope first tries exact matches for all candidates, and tries prefix matches only for the
 * active-mod-row scope. A prefix match also returns the trimmed text that follows the alias.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RALNONO.ContextualEnglish
{
internal sealed class RuleCatalog
{
    private readonly Dictionary<string, ContextRule> _scopedExact = new Dictionary<string, ContextRule>(StringComparer.OrdinalIgnoreCase);
    private readonly List<PrefixEntry> _prefix = new List<PrefixEntry>();

    internal int ExactCount { get { return _scopedExact.Count; } }
    internal int PrefixCount { get { return _prefix.Count; } }

    /// <summary>
    /// A missing file gives an empty catalog. Comment and blank lines are skipped, and rows with
    /// fewer than five columns are ignored.
    /// </summary>
    internal static RuleCatalog Load(string path)
    {
        RuleCatalog catalog = new RuleCatalog();
        if (!File.Exists(path)) return catalog;
        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            string[] fields = rawLine.Split('\t');
            if (fields.Length < 5) continue;
            ContextualScope scope;
            string matchType, alias, englishLabel, tooltip, sourceNote;
            // A row with six or more columns has an explicit scope in its first column; any
            // further columns are ignored.
            if (fields.Length >= 6)
            {
                scope = ParseScope(fields[0].Trim());
                matchType = fields[1].Trim();
                alias = fields[2];
                englishLabel = fields[3].Trim();
                tooltip = fields[4].Trim();
                sourceNote = fields[5].Trim();
            }
            else
            {
                // A five-column row has no scope column: its first column is the match type, and
                // the scope follows from it, ActiveModRow for "prefix" and TitleMenu otherwise.
                scope = fields[0].Trim().Equals("prefix", StringComparison.OrdinalIgnoreCase) ? ContextualScope.ActiveModRow : ContextualScope.TitleMenu;
                matchType = fields[0].Trim();
                alias = fields[1];
                englishLabel = fields[2].Trim();
                tooltip = fields[3].Trim();
                sourceNote = fields[4].Trim();
            }
            // An unrecognized scope name parses to Other, and that row is dropped.
            if (scope == ContextualScope.Other) continue;
            bool prefix = matchType.Equals("prefix", StringComparison.OrdinalIgnoreCase);
            // One rule object is shared by all aliases of a row, so every alias yields the same
            // label, tooltip and note.
            ContextRule rule = new ContextRule(
                scope,
                prefix,
                TextUtilities.UnescapeField(englishLabel),
                TextUtilities.UnescapeField(tooltip),
                TextUtilities.UnescapeField(sourceNote)
            );
            string[] aliases = alias.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < aliases.Length; i++)
            {
                // Aliases are stored normalized because lookups normalize their input the same
                // way; an alias that normalizes to empty is skipped.
                string normalized = TextUtilities.NormalizeLabel(aliases[i]);
                if (normalized.Length == 0) continue;
                if (prefix)
                    catalog._prefix.Add(new PrefixEntry { Scope = scope, Alias = normalized, Rule = rule });
                else
                    catalog._scopedExact[MakeScopedKey(scope, normalized)] = rule;
            }
        }
        // Sorting by descending alias length lets FindPrefix stop at the first hit; List.Sort is
        // not stable, so aliases of equal length may not keep their file order.
        catalog._prefix.Sort(delegate(PrefixEntry left, PrefixEntry right)
        {
            return right.Alias.Length.CompareTo(left.Alias.Length);
        });
        return catalog;
    }

    /// <summary>
    /// Returns null for the Other scope, a null array, or no match. Empty candidates are skipped,
    /// and an exact match on a later candidate beats a prefix match on an earlier one.
    /// </summary>
    internal RuleMatch FindForScope(ContextualScope scope, params string[] candidates)
    {
        if (scope == ContextualScope.Other || candidates == null) return null;
        for (int i = 0; i < candidates.Length; i++)
        {
            string candidate = candidates[i];
            if (String.IsNullOrEmpty(candidate)) continue;
            RuleMatch exact = FindExact(scope, candidate);
            if (exact != null) return exact;
        }
        if (scope == ContextualScope.ActiveModRow)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                if (String.IsNullOrEmpty(candidate)) continue;
                RuleMatch match = FindPrefix(scope, candidate);
                if (match != null) return match;
            }
        }
        return null;
    }

    internal RuleMatch FindExact(ContextualScope scope, string value)
    {
        if (scope == ContextualScope.Other) return null;
        string normalized = TextUtilities.NormalizeLabel(value);
        if (normalized.Length == 0) return null;
        ContextRule rule;
        if (!_scopedExact.TryGetValue(MakeScopedKey(scope, normalized), out rule)) return null;
        // Exact matches carry an empty suffix.
        return new RuleMatch(rule, String.Empty);
    }

    internal RuleMatch FindPrefix(ContextualScope scope, string value)
    {
        if (scope == ContextualScope.Other) return null;
        string normalized = TextUtilities.NormalizeLabel(value);
        if (normalized.Length == 0) return null;
        for (int i = 0; i < _prefix.Count; i++)
        {
            PrefixEntry entry = _prefix[i];
            if (entry.Scope != scope) continue;
            if (!normalized.StartsWith(entry.Alias, StringComparison.OrdinalIgnoreCase)) continue;
            // The character after the alias must be a boundary: with alias "ABC", "ABC v2" matches
            // with suffix "v2", but "ABCD" is rejected. A value that equals the alias matches with
            // an empty suffix.
            if (normalized.Length > entry.Alias.Length && !IsPrefixBoundary(normalized[entry.Alias.Length])) continue;
            string suffix = normalized.Substring(entry.Alias.Length).Trim();
            return new RuleMatch(entry.Rule, suffix);
        }
        return null;
    }

    private static bool IsPrefixBoundary(char c)
    {
        // Whitespace, digits and a fixed set of ASCII, full-width and CJK bracket and punctuation
        // marks count as boundaries; 'v' and 'V' are included, so "ABCv2" also matches alias
        // "ABC".
        return Char.IsWhiteSpace(c) || Char.IsDigit(c) ||
               c == ':' || c == '[' || c == '(' || c == '-' || c == '|' ||
               c == 'v' || c == 'V' || c == '!' || c == '·' || c == '—' ||
               c == '/' || c == '+' ||
               c == '！' || c == '（' || c == '【' || c == '「' || c == '《' ||
               c == '●';
    }

    /// <summary>
    /// The scope's integer value goes into the key so the same alias can carry different rules in
    /// different scopes within one dictionary.
    /// </summary>
    private static string MakeScopedKey(ContextualScope scope, string normalizedAlias)
    {
        return ((int)scope).ToString() + ":" + normalizedAlias;
    }

    /// <summary>
    /// Accepts a short name or the enum member's name, ignoring case; anything else becomes Other.
    /// </summary>
    private static ContextualScope ParseScope(string raw)
    {
        if (raw.Equals("title", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("TitleMenu", StringComparison.OrdinalIgnoreCase))
            return ContextualScope.TitleMenu;
        if (raw.Equals("modrow", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("ActiveModRow", StringComparison.OrdinalIgnoreCase))
            return ContextualScope.ActiveModRow;
        if (raw.Equals("modscreen", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("ModScreen", StringComparison.OrdinalIgnoreCase))
            return ContextualScope.ModScreen;
        if (raw.Equals("newgame", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("NewGameMenu", StringComparison.OrdinalIgnoreCase))
            return ContextualScope.NewGameMenu;
        if (raw.Equals("hud", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("InGameHud", StringComparison.OrdinalIgnoreCase))
            return ContextualScope.InGameHud;
        if (raw.Equals("modal", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("ModalWindow", StringComparison.OrdinalIgnoreCase))
            return ContextualScope.ModalWindow;
        return ContextualScope.Other;
    }

    private sealed class PrefixEntry
    {
        internal ContextualScope Scope;
        internal string Alias;
        internal ContextRule Rule;
    }
}
}
