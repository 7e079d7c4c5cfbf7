/*
 * Hooks the plugin into the game's FairyGUI interface. At startup it reads the config toggles and
 * loads three tab-separated data files from the plugin's own folder. It then initializes the
 * contextual-label, layout-polish, sprite and translation-bridge subsystems, and only after that
 * applies the Harmony patches in the assembly, so the hooks call into subsystems that already hold
 * their catalogs and flags. The patches forward component construction, button and text
 * assignment, tooltip, roll-over and dispose events to those subsystems, and several rewrite the
 * incoming value before the game applies it. Update polls for Alt+H to toggle the subsystems
 * together, and OnDestroy unwinds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using FairyGUI;
using HarmonyLib;
using UnityEngine;

namespace RALNONO.ContextualEnglish { [HarmonyPatch(typeof(GComponent), "ConstructFromResource", new Type[] { typeof(List<GObject>), typeof(int) })] internal static class ComponentConstructPatch { [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(GComponent __instance) { SpriteReplacementManager.NotifyComponentConstructed(__instance); ContextualUi.AfterComponentConstructed(__instance); UiPolishEngine.AfterComponentConstructed(__instance); } }
/// <summary>
/// The prefix keeps the game's own label in __state before replacing it, so the postfix sees both
/// the label the game asked for and the one actually assigned; Priority.Last makes both run after
/// other patches' prefixes and postfixes on this setter.
/// </summary>
[HarmonyPatch(typeof(GButton), "set_title")] internal static class ButtonTitlePatch { [HarmonyPrefix, HarmonyPriority(Priority.Last)] static void Prefix(GButton __instance, ref string value, out string __state) { __state = value; value = ContextualUi.RewriteButtonLabel(__instance, value); } [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(GButton __instance, string value, string __state) { ContextualUi.AfterButtonLabel(__instance, __state, value); } }
/// <summary>
/// Same pairing as the title patch, applied to the label a button shows while selected.
/// </summary>
[HarmonyPatch(typeof(GButton), "set_selectedTitle")] internal static class ButtonSelectedTitlePatch { [HarmonyPrefix, HarmonyPriority(Priority.Last)] static void Prefix(GButton __instance, ref string value, out string __state) { __state = value; value = ContextualUi.RewriteButtonLabel(__instance, value); } [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(GButton __instance, string value, string __state) { ContextualUi.AfterButtonLabel(__instance, __state, value); } }
/// <summary>
/// The layout filter sees the game's text first, so its field-specific rewrites (such as the HUD's
/// "Aim") win over the bridge's general polish, which then runs on the result. The postfix
/// receives the final value that was actually assigned.
/// </summary>
[HarmonyPatch(typeof(TextField), "set_text")] internal static class TextFieldTextPatch { [HarmonyPrefix, HarmonyPriority(Priority.Last)] static void Prefix(TextField __instance, ref string value) { value = UiPolishEngine.FilterTextFieldAssignment(__instance, value); value = XUnityBridge.PolishText(value); } [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(TextField __instance, string value) { ContextualUi.AfterTextChanged(__instance, value); } }
/// <summary>
/// Mirrors the plain-text patch for HTML assignments, in the same order: the layout filter first,
/// then the bridge's polish, with the postfix seeing the final value.
/// </summary>
[HarmonyPatch(typeof(TextField), "set_htmlText")] internal static class TextFieldHtmlTextPatch { [HarmonyPrefix, HarmonyPriority(Priority.Last)] static void Prefix(TextField __instance, ref string value) { value = UiPolishEngine.FilterTextFieldAssignment(__instance, value); value = XUnityBridge.PolishText(value); } [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(TextField __instance, string value) { ContextualUi.AfterTextChanged(__instance, value); } }
/// <summary>
/// Only observes: the game's tooltip string is recorded after assignment and is not changed here.
/// </summary>
[HarmonyPatch(typeof(GObject), "set_tooltips")] internal static class TooltipsPatch { [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(GObject __instance, string value) { ContextualUi.ObserveGameTooltip(__instance, value); } }
/// <summary>
/// Priority.First lets contextual state be prepared before any other prefix or the game's own
/// roll-over handling reads the object's tooltip.
/// </summary>
[HarmonyPatch(typeof(GObject), "__rollOver")] internal static class RollOverPatch { [HarmonyPrefix, HarmonyPriority(Priority.First)] static void Prefix(GObject __instance) { ContextualUi.BeforeRollOver(__instance); } }
/// <summary>
/// Rich-text support for the default tooltip is ensured before the message is transformed, because
/// the transformed tooltip may carry markup.
/// </summary>
[HarmonyPatch(typeof(GRoot), "ShowTooltips", new Type[] { typeof(string) })] internal static class ShowTooltipsPatch { [HarmonyPrefix, HarmonyPriority(Priority.First)] static void Prefix(ref string msg) { UiPolishEngine.EnsureDefaultTooltipRichText(); msg = ContextualUi.TransformShownTooltip(msg); } }
/// <summary>
/// Runs before disposal so both subsystems can drop their per-object tracking while the object is
/// still intact.
/// </summary>
[HarmonyPatch(typeof(GObject), "Dispose")] internal static class DisposePatch { [HarmonyPrefix] static void Prefix(GObject __instance) { ContextualUi.Forget(__instance); UiPolishEngine.Forget(__instance); } }

/// <summary>
/// Holds glossary entries in file order; each entry maps one or more alias terms to a single
/// explanatory note.
/// </summary>
internal sealed class GlossaryCatalog
{
    private readonly List<Entry> _entries = new List<Entry>();

    internal int Count { get { return _entries.Count; } }

    /// <summary>
    /// A missing file yields an empty catalog rather than an error. Blank lines and lines starting
    /// with # are skipped, checked on the trimmed line.
    /// </summary>
    internal static GlossaryCatalog Load(string path)
    {
        GlossaryCatalog catalog = new GlossaryCatalog();
        if (!File.Exists(path)) return catalog;
        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            // Fields come from the untrimmed line, so a line indented with a tab would shift its
            // columns; columns past the second are ignored.
            string[] fields = rawLine.Split('\t');
            if (fields.Length < 2) continue;
            // Aliases are separated by "||", and empty pieces are dropped, so "a||||b" gives two
            // aliases.
            string[] aliases = fields[0].Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
            string note = TextUtilities.UnescapeField(fields[1].Trim());
            // A row with no usable alias or an empty note after unescaping is skipped.
            if (aliases.Length == 0 || String.IsNullOrEmpty(note)) continue;
            catalog._entries.Add(new Entry { Aliases = aliases, Note = note });
        }
        return catalog;
    }

    /// <summary>
    /// Merges all non-empty inputs into one string and returns up to three distinct notes joined by
    /// a single space, or an empty string when nothing is given or nothing matches.
    /// </summary>
    internal string FindNotes(params string[] texts)
    {
        if (texts == null || texts.Length == 0) return String.Empty;
        string combined = String.Empty;
        for (int i = 0; i < texts.Length; i++)
            if (!String.IsNullOrEmpty(texts[i])) combined = TextUtilities.JoinDistinct(combined, TextUtilities.StripRedirectedMarker(texts[i]));
        if (String.IsNullOrEmpty(combined)) return String.Empty;

        List<string> notes = new List<string>();
        // Entries are scanned in file order and scanning stops once three notes are collected, so
        // when five entries match, only the first three in the file contribute.
        for (int i = 0; i < _entries.Count && notes.Count < 3; i++)
        {
            Entry entry = _entries[i];
            bool matched = false;
            for (int alias = 0; alias < entry.Aliases.Length; alias++)
            {
                // Aliases are trimmed here rather than at load time; an alias that is only
                // whitespace is ignored.
                string term = entry.Aliases[alias].Trim();
                if (term.Length == 0) continue;
                // Whole-term matching keeps a short alias from matching inside a longer word.
                if (TextUtilities.ContainsWholeTerm(combined, term))
                {
                    matched = true;
                    break;
                }
            }
            // Two entries that share the same note contribute it once.
            if (matched && !notes.Contains(entry.Note)) notes.Add(entry.Note);
        }
        return String.Join(" ", notes.ToArray());
    }

    private sealed class Entry
    {
        internal string[] Aliases;
        internal string Note;
    }
}

/// <summary>
/// The hard dependency makes the loader require the XUnity AutoTranslator plugin before this one
/// loads.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("Amazing Cultivation Simulator.exe")]
[BepInDependency("gravydevsupreme.xunity.autotranslator", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ContextualEnglishPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.telberio.ralnono.contextualenglish";
    public const string PluginName = "RALNONO Contextual English";
    public const string PluginVersion = "2.2.0";

    private Harmony _harmony;
    private ConfigEntry<bool> _enabled;
    private ConfigEntry<bool> _rewriteSprites;
    private ConfigEntry<bool> _enhanceLayout;
    private ConfigEntry<bool> _suppressExamplePopup;

    private void Awake()
    {
        // This master switch gates every subsystem; the layout and sprite flags below only take
        // effect while it is also on.
        _enabled = Config.Bind("Contextual UI", "Enabled", true, "Enable contextual English UI labels, layout polish, sprite overrides, and rich hover tooltips.");
        ConfigEntry<bool> rewriteLabels = Config.Bind("Contextual UI", "RewriteButtonLabels", true, "Replace opaque, cryptic, or overflowing button labels with concise natural English labels.");
        _rewriteSprites = Config.Bind("Contextual UI", "RewriteSprites", true, "Replace unbranched baked Chinese UI sprites (watch clock strip, Five-Elements wheel, DLC/Chaos badges) with English textures.");
        _enhanceLayout = Config.Bind("Contextual UI", "EnhanceUiLayout", true, "Apply crisp text outlines, HUD calendar/clock formatting, diamond/toolbar fit, button centering, and narrative line spacing.");
        _suppressExamplePopup = Config.Bind("Contextual UI", "SuppressExampleModAutoPopup", true, "Suppress GSQ's SDK Example Mod SampleWindow from popping up automatically on map load unless opened manually.");
        // This flag, the label-rewrite flag and the Chinese-source flag are read only once, in
        // Awake, so changing them in the config needs a restart to take effect.
        ConfigEntry<bool> addGenericTooltips = Config.Bind("Contextual UI", "ShowGenericFallbackTooltips", false, "Synthesize generic fallback tooltips on undocumented buttons. Disabled by default so mod and native controls stay clean.");
        ConfigEntry<bool> showOriginalChinese = Config.Bind("Contextual UI", "ShowOriginalChinese", false, "Include captured original Chinese source text inside curated contextual tooltips. Disabled by default to reduce visual clutter.");
        string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // The bridge's cache is scrubbed before any catalog is loaded or any patch is applied, so
        // no hook runs while it is being cleaned.
        XUnityBridge.ScrubPoisonedIdentityCache(pluginDirectory);
        string rulesPath = Path.Combine(pluginDirectory, "contextual-ui.tsv");
        string glossaryPath = Path.Combine(pluginDirectory, "cultivation-glossary.tsv");
        string terminologyPath = Path.Combine(pluginDirectory, "ralnono-terminology.tsv");
        RuleCatalog catalog = RuleCatalog.Load(rulesPath);
        GlossaryCatalog glossary = GlossaryCatalog.Load(glossaryPath);
        TerminologyCatalog terminology = TerminologyCatalog.Load(terminologyPath);
        // Static flags are set before Initialize so the contextual subsystem starts with its final
        // settings.
        ContextualUi.RewriteLabels = rewriteLabels.Value;
        ContextualUi.AddGenericTooltips = addGenericTooltips.Value;
        ContextualUi.ShowOriginalChinese = showOriginalChinese.Value;
        ContextualUi.Initialize(catalog, glossary, _enabled.Value);
        UiPolishEngine.Initialize(_enabled.Value && _enhanceLayout.Value, _suppressExamplePopup.Value, Logger);
        SpriteReplacementManager.Initialize(pluginDirectory, _enabled.Value && _rewriteSprites.Value, Logger);
        XUnityBridge.Initialize(terminology);
        // Patching comes last: until this point no hook can fire into a subsystem that is not yet
        // initialized.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(ContextualEnglishPlugin).Assembly);
        // The rule count adds exact and prefix entries; a prefix rule with several aliases counts
        // once per alias.
        Logger.LogInfo(
            "RALNONO Contextual English " + PluginVersion + " ready (rules=" + (catalog.ExactCount + catalog.PrefixCount) +
            ", glossary=" + glossary.Count + ", sprites=" + SpriteReplacementManager.CatalogCount +
            ", terms=" + terminology.ExactTranslations.Count + ", templates=" + terminology.TemplateCount +
            ", compounds=" + terminology.CompoundCount + ", surnames=" + terminology.SurnameCount +
            ", post=" + terminology.Postprocessors.Count + "). Alt+H toggles contextual UI, layout polish, and sprites.");
        EmitLocalSpoolEvent("plugin-ready", _enabled.Value, catalog.ExactCount + catalog.PrefixCount, SpriteReplacementManager.CatalogCount);
    }

    private void Update()
    {
        // Called every frame, before the hotkey check, so the polish engine can tell which frames
        // saw user input.
        UiPolishEngine.RecordUserInputFrame();

        // Either Alt key held together with H pressed on this frame triggers one toggle, because
        // GetKeyDown fires only on the frame the key goes down.
        if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && Input.GetKeyDown(KeyCode.H))
        {
            // The new state is written to the config entry itself, so it is the state used the
            // next time the game starts.
            _enabled.Value = !_enabled.Value;
            ContextualUi.SetEnabled(_enabled.Value);
            // The sub-toggles are not flipped; each subsystem is enabled only while both the
            // master switch and its own setting are on.
            UiPolishEngine.SetEnabled(_enabled.Value && _enhanceLayout.Value);
            SpriteReplacementManager.SetEnabled(_enabled.Value && _rewriteSprites.Value);
            Logger.LogInfo(
                "Contextual UI, layout polish, and sprites " + (_enabled.Value ? "enabled" : "disabled") +
                "; tracked controls: " + ContextualUi.TrackedControlCount +
                ", active sprites: " + SpriteReplacementManager.ActiveReplacementCount + ".");
            EmitLocalSpoolEvent("toggle-contextual", _enabled.Value, ContextualUi.TrackedControlCount, SpriteReplacementManager.ActiveReplacementCount);
        }
    }

    /// <summary>
    /// Teardown stops the bridge and sprites, disables polish, removes this plugin's patches by its
    /// Harmony id (leaving other plugins' patches in place), then disables contextual UI.
    /// </summary>
    private void OnDestroy()
    {
        XUnityBridge.Shutdown();
        SpriteReplacementManager.Shutdown();
        UiPolishEngine.SetEnabled(false);
        // The null check covers the case where Awake ended before the Harmony instance was
        // created.
        if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        ContextualUi.SetEnabled(false);
    }

    /// <summary>
    /// Appends one JSON line per event to a fixed spool folder, but only if that folder already
    /// exists; the two counts go into the "a" and "b" fields.
    /// </summary>
    private static void EmitLocalSpoolEvent(string ev, bool enabled, int countA, int countB)
    {
        try
        {
            string spool = @"C:\Apocrypha\telemetry\spool";
            if (!Directory.Exists(spool)) return;
            // The timestamp is UTC with milliseconds and invariant culture, so the format does not
            // depend on the player's locale.
            string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            string line = "{\"ts\":\"" + ts + "\",\"src\":\"ralnono-dynamic-english\",\"ev\":\"" + ev +
                "\",\"lvl\":\"info\",\"data\":{\"version\":\"" + PluginVersion +
                "\",\"enabled\":" + (enabled ? "true" : "false") + ",\"a\":" + countA + ",\"b\":" + countB + "}}" + Environment.NewLine;
            // UTF8Encoding(false) writes no byte-order mark, so appended lines never carry one in
            // the middle of the file.
            File.AppendAllText(Path.Combine(spool, "ralnono-dynamic-english.jsonl"), line, new UTF8Encoding(false));
        }
        catch { }
    }
}
}
