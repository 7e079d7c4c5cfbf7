/*
 * Rewrites FairyGUI button labels and adds contextual English to button and object tooltips,
 * through internal entry points that receive a control and the text, tooltip or rollover event it
 * is getting. Each control's state sits in one of two static dictionaries: the Chinese label seen,
 * a natural non-Chinese label, the game's tooltip, its translation and the tooltip last written
 * here. Every write back into a control sets the thread-static guard, so entry points reached
 * through that write return at once. Until Initialize supplies the catalogs, FindRule matches
 * nothing and no glossary notes are added. SetEnabled reapplies or restores every tracked control
 * and prunes disposed ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FairyGUI;

namespace RALNONO.ContextualEnglish
{
    internal static class ContextualUi
    {
        /// <summary>
        /// OriginalChinese is the latest Han label seen. NaturalLabel is a non-Chinese label that
        /// differs from the rule's own label. OriginalTooltip is the game's tooltip and
        /// TranslatedTooltip its cached translation. AppliedTooltip is the text this class last
        /// wrote, which lets echoed writes be told apart from new game values.
        /// </summary>
        private sealed class ButtonState
        {
            internal string OriginalChinese;
            internal string NaturalLabel;
            internal string OriginalTooltip;
            internal string TranslatedTooltip;
            internal string AppliedTooltip;
        }

        /// <summary>
        /// The same tooltip bookkeeping as ButtonState, for objects that are not buttons and so
        /// have no label to track.
        /// </summary>
        private sealed class ObjectTooltipState
        {
            internal string OriginalTooltip;
            internal string TranslatedTooltip;
            internal string AppliedTooltip;
        }

        /// <summary>
        /// Reflected non-public FairyGUI field that holds a tooltip getter delegate; if the field
        /// is not found this stays null and HasDynamicTooltipDelegate reports false for every
        /// control.
        /// </summary>
        private static readonly FieldInfo DynamicTooltipFuncField =
            typeof(GObject).GetField("m_cToolTipGetFunc", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// These maps keep strong references to controls; an entry leaves only through Forget or
        /// through the sweep of disposed keys in SetEnabled.
        /// </summary>
        private static readonly Dictionary<GButton, ButtonState> ButtonStates =
            new Dictionary<GButton, ButtonState>();
        private static readonly Dictionary<GObject, ObjectTooltipState> ObjectStates =
            new Dictionary<GObject, ObjectTooltipState>();

        /// <summary>
        /// The control last passed to BeforeRollOver; TransformShownTooltip uses it to find which
        /// button the popup text belongs to, and Forget clears it.
        /// </summary>
        private static GObject _lastHoveredObject;
        private static RuleCatalog _rules;
        private static GlossaryCatalog _glossary;
        /// <summary>
        /// True while this class writes a title, text or tooltip, so that entry points re-entered
        /// by that write return immediately; ThreadStatic gives each thread its own flag.
        /// </summary>
        [ThreadStatic] private static bool _guard;

        internal static bool Enabled { get; private set; }
        internal static bool RewriteLabels { get; set; }
        internal static bool AddGenericTooltips { get; set; }
        internal static bool ShowOriginalChinese { get; set; }
        /// <summary>
        /// Counts entries in both maps, including disposed controls not yet pruned by SetEnabled.
        /// </summary>
        internal static int TrackedControlCount { get { return ButtonStates.Count + ObjectStates.Count; } }

        internal static void Initialize(RuleCatalog rules, GlossaryCatalog glossary, bool enabled)
        {
            _rules = rules;
            _glossary = glossary;
            Enabled = enabled;
        }

        /// <summary>
        /// Returns the text to show instead of incoming: the matched rule's label for a classified
        /// control, or incoming unchanged when disabled, guarded, unclassified, unmatched or when
        /// the label is empty.
        /// </summary>
        internal static string RewriteButtonLabel(GButton button, string incoming)
        {
            if (_guard || !Enabled || !RewriteLabels || button == null) return incoming;
            var state = GetButtonState(button);
            // The label is recorded before the scope check, so unclassified controls still
            // remember their Chinese and natural labels.
            ObserveLabel(state, incoming);
            string id;
            var scope = ControlIdentity.Classify(button, out id);
            if (scope == ContextualScope.Other) return incoming;
            var match = FindRule(scope, id, state, incoming);
            if (match == null) return incoming;
            string label = match.GetLabel();
            return string.IsNullOrEmpty(label) ? incoming : label;
        }

        internal static void AfterButtonLabel(GButton button, string original, string displayed)
        {
            if (_guard || button == null) return;
            var state = GetButtonState(button);
            ObserveLabel(state, original);
            string id;
            var scope = ControlIdentity.Classify(button, out id);

            // Both texts are compared with the rule's expected label so this class's own English
            // is never stored as the natural label; for example, with a rule label of "Attack" and
            // an original of "Attack", the first branch is skipped.
            string originalNorm = TextUtilities.NormalizeLabel(original);
            string displayedNorm = TextUtilities.NormalizeLabel(displayed);
            var match = FindRule(scope, id, state, original);
            string expected = match != null ? match.GetLabel() : string.Empty;
            // If the upstream mod passes its own English label directly through
            // SetText, XUnity may not call this patch. Remember that label as the
            // natural fallback instead of treating redirected UI as Chinese.
            if (!TextUtilities.ContainsHan(originalNorm) && originalNorm.Length > 0 &&
                !originalNorm.Equals(expected, StringComparison.Ordinal))
            {
                state.NaturalLabel = originalNorm;
            }
            else if (string.IsNullOrEmpty(state.NaturalLabel) &&
                !TextUtilities.ContainsHan(displayedNorm) && displayedNorm.Length > 0 &&
                !displayedNorm.Equals(expected, StringComparison.Ordinal))
            {
                // The displayed text is used only when no natural label exists yet and the
                // original was Chinese, empty or equal to the expected label.
                state.NaturalLabel = displayedNorm;
            }

            // State is recorded above even while disabled, so RestoreButton still has a natural
            // label to put back; only fitting and tooltip work stop here.
            if (!Enabled) return;
            ApplyButtonTextFit(button, displayed);
            ApplyButtonTooltip(button, state, displayed);
        }

        /// <summary>
        /// Works only on roots that ControlIdentity accepts as scoped containers, and looks one
        /// level deep: direct GButton children and GButton items of direct GList children. Each one
        /// has its label recorded and refreshed, its text fitted and its tooltip applied.
        /// </summary>
        internal static void AfterComponentConstructed(GComponent root)
        {
            if (_guard || !Enabled || root == null || !ControlIdentity.IsScopedContainerRoot(root)) return;
            int count = root.numChildren;
            for (int i = 0; i < count; i++)
            {
                var child = root.GetChildAt(i);
                var button = child as GButton;
                if (button != null)
                {
                    var state = GetButtonState(button);
                    ObserveLabel(state, button.title);
                    RefreshButtonLabel(button, state);
                    ApplyButtonTextFit(button, button.title);
                    ApplyButtonTooltip(button, state, button.title);
                }
                else
                {
                    var list = child as GList;
                    if (list == null) continue;
                    int itemCount = list.numChildren;
                    for (int j = 0; j < itemCount; j++)
                    {
                        var item = list.GetChildAt(j) as GButton;
                        if (item == null) continue;
                        var state = GetButtonState(item);
                        ObserveLabel(state, item.title);
                        RefreshButtonLabel(item, state);
                        ApplyButtonTextFit(item, item.title);
                        ApplyButtonTooltip(item, state, item.title);
                    }
                }
            }
        }

        internal static void AfterTextChanged(TextField textField, string incoming)
        {
            if (_guard || textField == null || textField.gOwner == null) return;
            var owner = textField.gOwner;
            // The TextField's owner may be an inner part of a button, so FindButton walks up to
            // find the button that owns it.
            var button = FindButton(owner);
            if (button == null) return;

            var state = GetButtonState(button);
            ObserveLabel(state, incoming);
            string incomingNorm = TextUtilities.NormalizeLabel(incoming);
            string id;
            var scope = ControlIdentity.Classify(button, out id);
            var currentRule = FindRule(scope, id, state, incoming);
            // isExpected marks text that is already this rule's own label, so it is not taken as a
            // natural label.
            bool isExpected = currentRule != null && incomingNorm.Equals(currentRule.GetLabel(), StringComparison.Ordinal);
            if (!TextUtilities.ContainsHan(incomingNorm) && !isExpected && incomingNorm.Length > 0)
                state.NaturalLabel = incomingNorm;

            string displayed = incoming;
            string semanticIncoming = TextUtilities.StripRedirectedMarker(incoming);
            // ownText holds when the normalized incoming equals the marker-stripped, trimmed
            // incoming; text that the marker or normalization changes is treated as foreign and is
            // not rewritten.
            bool ownText = incomingNorm.Equals(semanticIncoming.Trim(), StringComparison.Ordinal);

            // UI Management SetText bypasses GButton.text, but it still writes the
            // button's inner TextField. Rewriting only exact owned static labels
            // keeps factory-created duplicates and generic controls in parity.
            if (Enabled && RewriteLabels && scope != ContextualScope.Other && currentRule != null && ownText)
            {
                string expected = currentRule.GetLabel();
                if (!string.IsNullOrEmpty(expected) && !expected.Equals(incomingNorm, StringComparison.Ordinal))
                {
                    // The guard makes the text setter's own re-entry into this method return
                    // early, and displayed follows the new text so fitting and the tooltip use it.
                    try { _guard = true; textField.text = expected; displayed = expected; }
                    finally { _guard = false; }
                }
            }
            if (!Enabled) return;
            ApplyButtonTextFit(button, displayed);
            ApplyButtonTooltip(button, state, displayed);
        }

        /// <summary>
        /// Records a tooltip that the game assigns to a button, to an object inside a button, or to
        /// a standalone object, then rebuilds the enriched tooltip when enabled.
        /// </summary>
        internal static void ObserveGameTooltip(GObject target, string value)
        {
            if (_guard || target == null) return;
            var button = target as GButton ?? FindButton(target);
            if (button != null)
            {
                var state = GetButtonState(button);

                // The game can set a hover tooltip during its click
                // handshake, immediately before UnlockComponent recreates the
                // handle and sound. Rebuild the tooltip around a new value, but
                // refresh the button label only while that control is hovered;
                // otherwise GButton.title can trigger MySelect/MyClick again.
                if (!string.Equals(value, state.AppliedTooltip, StringComparison.Ordinal))
                {
                    state.OriginalTooltip = value;
                    state.TranslatedTooltip = null;
                }

                if (Enabled)
                    ApplyButtonTooltip(button, state, button.title);
                return;
            }

            // Standalone objects ignore empty tooltips, so clearing one does not wipe the recorded
            // original.
            if (string.IsNullOrEmpty(value)) return;
            var objectState = GetObjectState(target);
            if (!string.Equals(value, objectState.AppliedTooltip, StringComparison.Ordinal))
            {
                objectState.OriginalTooltip = value;
                objectState.TranslatedTooltip = null;
            }
            if (Enabled)
                ApplyObjectTooltip(target, objectState);
        }

        internal static void BeforeRollOver(GObject target)
        {
            if (_guard || !Enabled || target == null) return;
            // Remembered for TransformShownTooltip, which runs later, when the popup text is read.
            _lastHoveredObject = target;
            var button = target as GButton ?? FindButton(target);
            if (button != null)
            {
                var state = GetButtonState(button);
                ObserveLabel(state, button.title);
                RefreshButtonLabel(button, state);
                // Buttons with a tooltip getter delegate keep their own tooltip; only their label
                // is refreshed.
                if (!HasDynamicTooltipDelegate(button))
                    ApplyButtonTooltip(button, state, button.title);
                return;
            }

            // Items and trapezoidal buttons set their label tooltip only in
            // RollOver. XUnity's GComponent/ set_tooltips patches do not see
            // that write, so enrich it immediately before the popup is read.
            if (HasDynamicTooltipDelegate(target)) return;
            string current = target.tooltips;
            if (string.IsNullOrEmpty(current)) return;
            var objectState = GetObjectState(target);
            // Only the first nonempty tooltip not written by this class becomes the original;
            // later values seen here are ignored.
            if (string.IsNullOrEmpty(objectState.OriginalTooltip) &&
                !string.Equals(current, objectState.AppliedTooltip, StringComparison.Ordinal))
                objectState.OriginalTooltip = current;
            ApplyObjectTooltip(target, objectState);
        }

        /// <summary>
        /// Rewrites tooltip text just before it is shown. Han text is translated if a translation
        /// is ready and is then cleaned. If the last hovered control resolves to a button with a
        /// matching rule, a full contextual card is composed. Otherwise glossary notes are added,
        /// or else the translated text alone is returned.
        /// </summary>
        internal static string TransformShownTooltip(string value)
        {
            if (_guard || !Enabled || string.IsNullOrEmpty(value)) return value;

            // Preserve already-composed UI controls while still letting the
            // tooltip pipeline below translate a redirected custom
            // value when the hovered FairyGUI control is not the owner.
            // The marker also protects rich-text tags and composed sections
            // from a duplicate pass by coexisting translators.
            if (value.IndexOf(TextUtilities.RedirectedMarker) >= 0 ||
                value.IndexOf(TooltipComposer.HeaderColorOpen, StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Lore:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("\n\nOriginal:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("What it does:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Cultivation context:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return value;
            }

            var displayValue = value;
            string resolved;
            // With a null callback, a translation that is not ready leaves the Han text in place
            // for this display.
            if (TextUtilities.ContainsHan(value) &&
                XUnityBridge.TryTranslateOrQueue(value, out resolved, null))
            {
                displayValue = resolved;
            }
            displayValue = TextCleaner.CleanUiText(displayValue);

            // A hovered object disposed since rollover is ignored rather than classified.
            GButton contextualButton = _lastHoveredObject != null && !_lastHoveredObject.isDisposed
                ? _lastHoveredObject as GButton ?? FindButton(_lastHoveredObject)
                : null;
            if (contextualButton != null)
            {
                string id;
                var scope = ControlIdentity.Classify(contextualButton, out id);
                var state = GetButtonState(contextualButton);
                var match = FindRule(scope, id, state, contextualButton.title);
                if (match != null)
                {
                    // The rule label is preferred; an empty one falls back to the button's
                    // normalized current title.
                    string label = !string.IsNullOrEmpty(match.GetLabel())
                        ? match.GetLabel()
                        : TextUtilities.NormalizeLabel(contextualButton.title);
                    string notes = match.Rule.CultureNote;
                    if (string.IsNullOrEmpty(notes) && _glossary != null)
                        notes = _glossary.FindNotes(new[] { id, state.OriginalChinese, displayValue, label });
                    string original = ShowOriginalChinese ? state.OriginalChinese : string.Empty;
                    return XUnityBridge.ProtectComposedText(TooltipComposer.Compose(
                        label, match.Rule.Purpose, original, displayValue, notes, false, true));
                }
            }

            string glossaryNotes = _glossary == null ? string.Empty
                : _glossary.FindNotes(new[] { value, displayValue });
            if (string.IsNullOrEmpty(glossaryNotes))
            {
                // The original reference is returned when nothing changed, so untouched tooltips
                // are not passed through ProtectComposedText.
                return string.Equals(displayValue, value, StringComparison.Ordinal) ? value
                    : XUnityBridge.ProtectComposedText(displayValue);
            }
            return XUnityBridge.ProtectComposedText(TooltipComposer.ComposeNativeTooltipWithGlossary(
                displayValue, glossaryNotes, true));
        }

        /// <summary>
        /// Drops all state for a control and clears the hover reference; a button is removed from
        /// both maps.
        /// </summary>
        internal static void Forget(GObject target)
        {
            if (target == null) return;
            if (ReferenceEquals(_lastHoveredObject, target)) _lastHoveredObject = null;
            var button = target as GButton;
            if (button != null)
            {
                ButtonStates.Remove(button);
            }
            ObjectStates.Remove(target);
        }

        /// <summary>
        /// Re-enabling reapplies labels and tooltips to every live tracked control, and disabling
        /// restores natural labels and original tooltips. Null or disposed keys are collected and
        /// removed after each loop, because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            if (Enabled == enabled) return;
            Enabled = enabled;
            var deadButtons = new List<GButton>();
            foreach (var pair in ButtonStates)
            {
                var button = pair.Key;
                if (button == null || button.isDisposed) { deadButtons.Add(button); continue; }
                if (enabled)
                {
                    RefreshButtonLabel(button, pair.Value);
                    ApplyButtonTooltip(button, pair.Value, button.title);
                }
                else
                {
                    RestoreButton(button, pair.Value);
                }
            }
            for (int i = 0; i < deadButtons.Count; i++) ButtonStates.Remove(deadButtons[i]);

            var deadObjects = new List<GObject>();
            foreach (var pair in ObjectStates)
            {
                var obj = pair.Key;
                if (obj == null || obj.isDisposed) { deadObjects.Add(obj); continue; }
                if (enabled) ApplyObjectTooltip(obj, pair.Value);
                else RestoreObject(obj, pair.Value);
            }
            for (int i = 0; i < deadObjects.Count; i++) ObjectStates.Remove(deadObjects[i]);
        }

        /// <summary>
        /// A control whose data2 holds an int and whose data4 holds a bool counts as having its own
        /// rollover popup; ApplyButtonTooltip then leaves it alone when no purpose is known.
        /// </summary>
        internal static bool HasCustomRollOverPopup(GObject control)
        {
            return control != null && control.data2 is int && control.data4 is bool;
        }

        internal static bool HasDynamicTooltipDelegate(GObject control)
        {
            if (control == null || DynamicTooltipFuncField == null) return false;
            // Any reflection failure counts as having no delegate.
            try { return DynamicTooltipFuncField.GetValue(control) != null; }
            catch { return false; }
        }

        private static void ApplyButtonTextFit(GButton button, string text)
        {
            if (button == null || string.IsNullOrEmpty(text)) return;
            // Multi-line string assets (for example Combat Monster Intents)
            // must remain limited by their original height.
            if (text.IndexOf('\n') >= 0) return;
            try
            {
                var textField = button.GetTextField();
                if (textField == null) return;
                // Preserve genuinely multi-line cards (for example title + body). Fit only
                // compact fixed-height controls such as mastery rows, where English normally
                // needs slightly more horizontal room than the original Chinese.
                if (textField.width >= 32 && textField.width >= textField.height * 0.7f)
                {
                    if (!textField.singleLine) textField.singleLine = true;
                    // An existing auto-size mode other than None is kept; only unsized fields
                    // switch to Shrink. Any exception below is swallowed so that fitting cannot
                    // stop the text update.
                    if (textField.autoSize == AutoSizeType.None) textField.autoSize = AutoSizeType.Shrink;
                }
            }
            catch { }
        }

        private static void RefreshButtonLabel(GButton button, ButtonState state)
        {
            if (!RewriteLabels) return;
            string id;
            var scope = ControlIdentity.Classify(button, out id);
            if (scope == ContextualScope.Other) return;
            var match = FindRule(scope, id, state, button.title);
            if (match == null) return;
            string label = match.GetLabel();
            // The title is written only when it differs, which avoids a redundant setter call and
            // its side effects.
            if (string.IsNullOrEmpty(label) || label.Equals(button.title, StringComparison.Ordinal)) return;

            try { _guard = true; button.title = label; }
            finally { _guard = false; }
        }

        private static void RestoreButton(GButton button, ButtonState state)
        {
            try
            {
                _guard = true;
                // The natural label is restored only if one was seen; otherwise the rewritten
                // title stays. Clearing AppliedTooltip makes the next apply write even an
                // unchanged composed text.
                if (!string.IsNullOrEmpty(state.NaturalLabel)) button.title = state.NaturalLabel;
                button.tooltips = state.OriginalTooltip;
                state.AppliedTooltip = null;
            }
            finally { _guard = false; }
        }

        private static void RestoreObject(GObject obj, ObjectTooltipState state)
        {
            try
            {
                _guard = true;
                obj.tooltips = state.OriginalTooltip;
                state.AppliedTooltip = null;
            }
            finally { _guard = false; }
        }

        /// <summary>
        /// Composes a button's tooltip card from the label (rule label or shown text, translated
        /// when ready), the game tooltip text, a purpose, and culture or glossary notes.
        /// </summary>
        private static void ApplyButtonTooltip(GButton button, ButtonState state, string displayed)
        {
            string id;
            var scope = ControlIdentity.Classify(button, out id);
            var rule = FindRule(scope, id, state, displayed);
            string normalized = TextUtilities.NormalizeLabel(displayed);
            string label = rule != null && !string.IsNullOrEmpty(rule.GetLabel()) ? rule.GetLabel() : normalized;
            string resolvedLabel;
            if (TextUtilities.ContainsHan(label) &&
                XUnityBridge.TryTranslateOrQueue(label, out resolvedLabel, null) &&
                !string.IsNullOrEmpty(resolvedLabel))
                label = resolvedLabel;
            string original = ResolveTranslatedButtonTooltip(button, state);
            // With no rule purpose, the translated game tooltip serves as the purpose; only when
            // both are empty is a generic purpose considered.
            string purpose = rule != null && !string.IsNullOrEmpty(rule.Rule.Purpose) ? rule.Rule.Purpose : original;
            string notes = rule == null ? string.Empty : rule.Rule.CultureNote;
            if (string.IsNullOrEmpty(notes) && _glossary != null)
                notes = _glossary.FindNotes(new[] { id, state.OriginalChinese, state.NaturalLabel, normalized, original });

            bool generic = false;
            if (string.IsNullOrEmpty(purpose))
            {
                // Controls with their own rollover popup or tooltip delegate get no generic card.
                if (HasCustomRollOverPopup(button) || HasDynamicTooltipDelegate(button)) return;
                // Even outside generic control tooltip mode, enrich recognized
                // custom or game controls with curated gameplay notes and any
                // preserved Chinese text. The base game tooltip then remains
                // available beneath the translated instruction.
                if (!AddGenericTooltips && string.IsNullOrEmpty(notes)) return;
                generic = true;
                purpose = GenericPurpose(button, label);
            }

            string originalChinese = ShowOriginalChinese ? state.OriginalChinese : string.Empty;
            string tooltip = TooltipComposer.Compose(label, purpose, originalChinese, original, notes, generic, true);
            if (string.IsNullOrEmpty(tooltip)) return;
            string protectedTooltip = XUnityBridge.ProtectComposedText(tooltip);
            // An identical tooltip is not written again.
            if (string.Equals(protectedTooltip, state.AppliedTooltip, StringComparison.Ordinal)) return;

            try
            {
                _guard = true;
                button.tooltips = protectedTooltip;
                state.AppliedTooltip = protectedTooltip;
            }
            finally { _guard = false; }
        }

        private static void ApplyObjectTooltip(GObject target, ObjectTooltipState state)
        {
            if (string.IsNullOrEmpty(state.OriginalTooltip)) return;
            string translationSource = ResolveTranslatedObjectTooltip(target, state);
            string notes = _glossary == null ? string.Empty
                : _glossary.FindNotes(new[] { state.OriginalTooltip, translationSource });
            // With no glossary notes and no translation (the source equals the original), the
            // object's tooltip is left as the game set it.
            if (string.IsNullOrEmpty(notes) && string.Equals(translationSource, state.OriginalTooltip, StringComparison.Ordinal))
                return;
            string text = XUnityBridge.ProtectComposedText(string.IsNullOrEmpty(notes)
                ? translationSource
                : TooltipComposer.ComposeNativeTooltipWithGlossary(translationSource, notes, true));
            if (string.Equals(text, state.AppliedTooltip, StringComparison.Ordinal)) return;
            try
            {
                _guard = true;
                target.tooltips = text;
                state.AppliedTooltip = text;
            }
            finally { _guard = false; }
        }

        /// <summary>
        /// Returns the cached translation, then the marker-stripped original for non-Han text, then
        /// a translation if one is ready. Otherwise it queues one and returns the stripped
        /// original. When a queued translation arrives, the callback caches it on this same state
        /// and reapplies the tooltip if the button is alive and the feature is enabled.
        /// </summary>
        private static string ResolveTranslatedButtonTooltip(GButton button, ButtonState state)
        {
            if (string.IsNullOrEmpty(state.OriginalTooltip)) return string.Empty;
            if (!string.IsNullOrEmpty(state.TranslatedTooltip)) return state.TranslatedTooltip;
            if (!TextUtilities.ContainsHan(state.OriginalTooltip))
                return TextUtilities.StripRedirectedMarker(state.OriginalTooltip);

            string translated;
            if (XUnityBridge.TryTranslateOrQueue(state.OriginalTooltip, out translated,
                resolved =>
                {
                    if (button == null || button.isDisposed) return;
                    state.TranslatedTooltip = resolved;
                    if (Enabled) ApplyButtonTooltip(button, state, button.title);
                }))
            {
                state.TranslatedTooltip = translated;
                return translated;
            }
            // Until XUnity supplies the persisted translation, fall back to the
            // original so a glossary match on the outer custom tooltip is not
            // duplicated by the inner control's card note.
            return TextUtilities.StripRedirectedMarker(state.OriginalTooltip);
        }

        /// <summary>
        /// Same resolution as the button version, but the callback reapplies the object tooltip
        /// instead.
        /// </summary>
        private static string ResolveTranslatedObjectTooltip(GObject target, ObjectTooltipState state)
        {
            if (string.IsNullOrEmpty(state.OriginalTooltip)) return string.Empty;
            if (!string.IsNullOrEmpty(state.TranslatedTooltip)) return state.TranslatedTooltip;
            if (!TextUtilities.ContainsHan(state.OriginalTooltip))
                return TextUtilities.StripRedirectedMarker(state.OriginalTooltip);

            string translated;
            if (XUnityBridge.TryTranslateOrQueue(state.OriginalTooltip, out translated,
                resolved =>
                {
                    if (target == null || target.isDisposed) return;
                    state.TranslatedTooltip = resolved;
                    if (Enabled) ApplyObjectTooltip(target, state);
                }))
            {
                state.TranslatedTooltip = translated;
                return translated;
            }
            return TextUtilities.StripRedirectedMarker(state.OriginalTooltip);
        }

        /// <summary>
        /// For example, a Check-mode button labelled "Sound" gives "Toggles \"Sound\" on or off.";
        /// an empty label becomes "this unlabeled control".
        /// </summary>
        private static string GenericPurpose(GButton button, string label)
        {
            string subject = string.IsNullOrEmpty(label) ? "this unlabeled control" : "\"" + label + "\"";
            if (button.mode == FairyGUI.ButtonMode.Check) return "Toggles " + subject + " on or off.";
            if (button.mode == FairyGUI.ButtonMode.Radio) return "Selects " + subject + " instead of the other choices in this group.";
            return "Activates " + subject + ". The exact effect is defined by the game or mod that created it.";
        }

        private static RuleMatch FindRule(ContextualScope scope, string canonicalLabel, ButtonState state, string incoming)
        {
            if (_rules == null || scope == ContextualScope.Other) return null;
            // Candidates are passed in order: the canonical id, the recorded Chinese label, the
            // incoming text, then the natural label.
            return _rules.FindForScope(scope, new[] { canonicalLabel, state.OriginalChinese, incoming, state.NaturalLabel });
        }

        private static void ObserveLabel(ButtonState state, string value)
        {
            string normalized = TextUtilities.NormalizeLabel(value);
            if (string.IsNullOrEmpty(normalized)) return;
            // A Han label overwrites OriginalChinese every time, whereas a non-Chinese label is
            // kept only if none is stored yet.
            if (TextUtilities.ContainsHan(normalized)) state.OriginalChinese = normalized;
            else if (string.IsNullOrEmpty(state.NaturalLabel)) state.NaturalLabel = normalized;
        }

        /// <summary>
        /// Creates state on first use, so any entry point that looks up a control also starts
        /// tracking it.
        /// </summary>
        private static ButtonState GetButtonState(GButton button)
        {
            ButtonState state;
            if (!ButtonStates.TryGetValue(button, out state))
            {
                state = new ButtonState();
                ButtonStates.Add(button, state);
            }
            return state;
        }

        private static ObjectTooltipState GetObjectState(GObject obj)
        {
            ObjectTooltipState state;
            if (!ObjectStates.TryGetValue(obj, out state))
            {
                state = new ObjectTooltipState();
                ObjectStates.Add(obj, state);
            }
            return state;
        }

        /// <summary>
        /// Checks the object itself and up to seven ancestors, eight objects in all, and returns
        /// null when no GButton is among them.
        /// </summary>
        private static GButton FindButton(GObject current)
        {
            int depth = 0;
            while (current != null && depth < 8)
            {
                var button = current as GButton;
                if (button != null) return button;
                current = current.parent;
                depth++;
            }
            return null;
        }
    }
}
