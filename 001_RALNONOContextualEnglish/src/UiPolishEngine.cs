/*
 * Adjusts FairyGUI text fields, buttons, progress bars and icon loaders at runtime so longer
 * English strings fit and stay readable, and rewrites some strings as they are assigned.
 * AfterWindowShown and AfterComponentConstructed start a walk of the component tree through
 * PolishComponent, which hands each widget to a specific routine chosen by resource URL, runtime
 * type name or size. Before a routine changes a text field's layout or look, CaptureStyle saves
 * the field's original values, and command-bar icons are saved in SavedLoaders, so
 * SetEnabled(false) can put everything back through RestoreAllSavedStyles. The class also hides an
 * automatically shown sample window unless the player pressed a key or button moments earlier,
 * which relies on RecordUserInputFrame being called as input arrives.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using FairyGUI;
using UnityEngine;

namespace RALNONO.ContextualEnglish
{
    /// <summary>
    /// Runtime FairyGUI polish: shrinks fixed-size fields, hardens outlines on HUD
    /// diamonds and compact bars, and recenters labels on small buttons so
    /// translated terms stay legible, without editing .fui assets.
    /// </summary>
    internal static class UiPolishEngine
    {
        /// <summary>
        /// Recursion limit for PolishComponent: the starting component is depth 0 and anything
        /// deeper than 5 is skipped, so one call visits at most six nested levels, including the
        /// pass from GRoot that SetEnabled starts.
        /// </summary>
        private const int MaxPolishDepth = 5;

        /// <summary>
        /// The assignment filter compares a text field's direct parent with this URL to recognise
        /// the main HUD; it holds the same value as WorldHudPanelUrl, which PolishComponent uses
        /// instead.
        /// </summary>
        private const string WorldHudParentResourceUrl = "ui://0xrxw6g7el231y";
        private const string WorldHudPanelUrl = "ui://0xrxw6g7el231y";
        /// <summary>
        /// Type names here and below are compared with GetType().FullName, so a component matches
        /// either by its resource URL or by its runtime class.
        /// </summary>
        private const string WorldHudPanelType = "XiaWorld.UI.InGame.UI_WindowGameMain";
        /// <summary>
        /// Child names of the HUD readouts; PolishMainHudFields and FilterTextFieldAssignment both
        /// look fields up by these names, so the styling and the text formatting reach the same
        /// fields.
        /// </summary>
        private const string WorldHudDateFieldName = "n99";
        private const string WorldHudSectClockFieldName = "n43";
        private const string WorldHudTileFieldName = "n32";
        private const string WorldHudAimFieldName = "n98";
        /// <summary>
        /// Widths in pixels that the date and sect clock fields are widened to when they are
        /// narrower; wider fields keep their width.
        /// </summary>
        private const float WorldHudDateMinWidth = 225f;
        private const float WorldHudSectClockMinWidth = 205f;

        /// <summary>
        /// Two resource URLs for the disciple portrait button; PolishComponent also accepts any
        /// type whose full name contains UI_Bnt_NpcHead.
        /// </summary>
        private const string DiscipleHeadUrlComponent1 = "ui://0xrxw6g7ubwd34";
        private const string DiscipleHeadUrlComponent2 = "ui://0xrxw6g7kg5fvnv";
        private const string DiscipleLevelFieldName = "n11";
        private const string DiscipleCultivationBarName = "n9";
        private const string DiscipleListName = "lisNpcs";

        /// <summary>
        /// A progress bar gets the compact treatment either by this URL or by being at most 22 high
        /// and at most 130 wide, e.g. a 120x18 bar qualifies and a 140x18 bar does not.
        /// </summary>
        private const string CompactBarUrl = "ui://0xrxw6g7m4p47r";
        private const float MaxCompactBarHeight = 22f;
        private const float MaxCompactBarWidth = 130f;

        private const string WorldHudSmallDiamondUrl = "ui://0xrxw6g7nele25";
        private const string WorldHudSmallDiamondType = "XiaWorld.UI.InGame.UI_WndBnt_Menu";
        private const string WorldHudLargeDiamondUrl = "ui://0xrxw6g7qah58v";
        private const string WorldHudLargeDiamondType = "XiaWorld.UI.InGame.UI_WndBnt_MenuBuild";
        private const string WorldHudCommandBarUrl = "ui://0xrxw6g7qah58s";
        private const string WorldHudCommandBarType = "XiaWorld.UI.InGame.UI_cmd_icon";

        /// <summary>
        /// Name of the loader child inside a command-bar button; its icon moves up 3 pixels and,
        /// when both scales exceed 0.88, is scaled by 0.9, so scale 1 becomes 0.9.
        /// </summary>
        private const string CommandIconLoaderName = "icon";
        private const float CommandIconShiftUp = 3f;
        private const float CommandIconScaleMul = 0.9f;

        /// <summary>
        /// Panels whose direct text fields get their line spacing raised to at least
        /// DefaultNarrativeLineSpacing.
        /// </summary>
        private const string ScrollPageUrl = "ui://0xrxw6g7nd594k";
        private const string TabPageUrl = "ui://0xrxw6g7kzxt2ovu6";
        private const string WindowQuestStatusUrl = "ui://0xrxw6g7oip24a";
        private const int DefaultNarrativeLineSpacing = 4;

        /// <summary>
        /// Inclusive size range for a button with an icon to get a centered single-line label in
        /// PolishGenericButton; these disciple-head values apply there to any icon button of that
        /// size.
        /// </summary>
        private const float DiscipleHeadMinSize = 44f;
        private const float DiscipleHeadMaxSize = 105f;
        private const float DiscipleHeadMaxHeight = 115f;

        /// <summary>
        /// Limits for the text-only branch of PolishGenericButton: the button must be at least 56
        /// wide and 20 to 52 high, its label at least 24 wide, and the label is recentered with a 6
        /// pixel margin on each side.
        /// </summary>
        private const float GenericLeftLabelMinWidth = 56f;
        private const float GenericLeftLabelMinHeight = 20f;
        private const float GenericLeftLabelMaxHeight = 52f;
        private const float GenericLabelTextMinWidth = 24f;
        private const float GenericLeftLabelInset = 6f;

        /// <summary>
        /// PolishSingleLineOverflowIfApplicable skips any plain text field narrower than 36; text
        /// inputs that nearly fill their parent get an 8 pixel inset on both sides.
        /// </summary>
        private const float TextLabelMinWidth = 36f;
        private const float TextInputInset = 8f;

        /// <summary>
        /// Original style of each text field before its first change, keyed by the field instance;
        /// only the first capture is kept, so repeated polishing never overwrites the stock values.
        /// Entries leave through Forget or RestoreAllSavedStyles.
        /// </summary>
        private static readonly Dictionary<GTextField, SavedTextStyle> SavedStyles =
            new Dictionary<GTextField, SavedTextStyle>();

        /// <summary>
        /// Original y and scale of each command-bar icon; a key being present also marks the icon
        /// as already shifted, so a second polish does not move it again.
        /// </summary>
        private static readonly Dictionary<GLoader, SavedLoaderBounds> SavedLoaders =
            new Dictionary<GLoader, SavedLoaderBounds>();

        /// <summary>
        /// Reflection handle on FairyGUI's private title text field of a progress bar; it is null
        /// if no such field exists, and PolishCompactProgressBar then does nothing.
        /// </summary>
        private static readonly FieldInfo ProgressTitleField =
            typeof(GProgressBar).GetField("_titleObject", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Reflection handle on GRoot's private default tooltip window;
        /// EnsureDefaultTooltipRichText returns early when it is null.
        /// </summary>
        private static readonly FieldInfo GRootDefaultTooltipField =
            typeof(GRoot).GetField("_defaultTooltipWin", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Starts far in the past so HadRecentUserInput reports no input until a real press is
        /// recorded: frameCount minus -999 is at least 999, far beyond the 4-frame window, and the
        /// time gap likewise exceeds 0.45 seconds.
        /// </summary>
        private static float _lastUserInputUnscaledTime = -999f;

        private static int _lastUserInputFrame = -999;

        /// <summary>
        /// Set by Initialize and may be null, so it is checked before every log call.
        /// </summary>
        private static ManualLogSource _logger;

        internal static bool Enabled { get; private set; }

        /// <summary>
        /// When true, blocks unsolicited show of GSQ Example Mod's SampleWindow.
        /// </summary>
        internal static bool SuppressExampleModPopup { get; set; }

        /// <summary>
        /// Sets the switches and logger without polishing anything; change Enabled later through
        /// SetEnabled so that saved styles are restored or a fresh pass runs.
        /// </summary>
        internal static void Initialize(bool enabled, bool suppressExamplePopup, ManualLogSource logger)
        {
            Enabled = enabled;
            SuppressExampleModPopup = suppressExamplePopup;
            _logger = logger;
        }

        /// <summary>
        /// Stamps Time.unscaledTime and the frame number whenever a player key or
        /// mouse button goes down, so ShouldSuppressWindowShow can tell real
        /// clicks apart from automatic window shows.
        /// </summary>
        internal static void RecordUserInputFrame()
        {
            // Counts any key press, a left or right mouse press and also a left-button release, so
            // input is recorded on the frame a left click ends as well.
            if (Input.anyKeyDown
                || Input.GetMouseButtonDown(0)
                || Input.GetMouseButtonDown(1)
                || Input.GetMouseButtonUp(0))
            {
                _lastUserInputUnscaledTime = Time.unscaledTime;
                _lastUserInputFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// True when a key or mouse button is physically down right now, or a
        /// button press was latched within the last 4 frames / ~0.45s.
        /// </summary>
        internal static bool HadRecentUserInput()
        {
            // Checks held keys and buttons first, then the recorded frame, then the recorded time.
            // A press stamped on frame 100 counts through frame 104; after that it counts only
            // while at most 0.45 seconds of unscaled time have passed, so the frame test covers
            // slow frames and the time test covers fast ones.
            if (Input.anyKey || Input.GetMouseButton(0) || Input.GetMouseButtonUp(0))
                return true;
            if (Time.frameCount - _lastUserInputFrame <= 4)
                return true;
            return (Time.unscaledTime - _lastUserInputUnscaledTime) <= 0.45f;
        }

        /// <summary>
        /// Returns false when polishing or suppression is off, when the window is null or is not
        /// the sample window, or when the player gave input recently; it logs when it returns true
        /// and a logger is set.
        /// </summary>
        internal static bool ShouldSuppressWindowShow(Window window)
        {
            if (!Enabled || !SuppressExampleModPopup || window == null)
            {
                return false;
            }

            if (!IsExampleSampleWindow(window))
            {
                return false;
            }

            // Let the player open it deliberately.
            if (HadRecentUserInput())
            {
                return false;
            }

            if (_logger != null)
            {
                _logger.LogInfo("Suppressed unsolicited GSQ Example Mod SampleWindow auto-popup on map entry.");
            }

            return true;
        }

        /// <summary>
        /// Called after a window finishes Show() and component layout.
        /// </summary>
        internal static void AfterWindowShown(Window window)
        {
            if (!Enabled || window == null)
            {
                return;
            }

            // Runs for every shown window before the suppression check, so tooltip styling is in
            // place as soon as any window appears.
            EnsureDefaultTooltipRichText();

            // The window is already visible at this point, so suppressing it means hiding it at
            // once; a failure while hiding is swallowed, and polishing is skipped either way.
            if (ShouldSuppressWindowShow(window))
            {
                // Already shown by now; close it at once.
                try
                {
                    window.HideImmediately();
                }
                catch
                {
                    // ignore
                }

                return;
            }

            // The sample window gets its strings rewritten and then the generic pass; every other
            // window gets only the generic pass on its content pane.
            if (IsExampleSampleWindow(window))
            {
                PolishExampleSampleWindow(window);
            }
            else if (window.contentPane != null)
            {
                PolishComponent(window.contentPane, 0);
            }
        }

        internal static void AfterComponentConstructed(GComponent comp)
        {
            if (!Enabled || comp == null)
            {
                return;
            }

            // Depth restarts at 0 here, so the recursion limit counts from this component and not
            // from the window that later holds it.
            PolishComponent(comp, 0);
        }

        /// <summary>
        /// Before TextField.text assignment takes effect.
        /// </summary>
        internal static string FilterTextFieldAssignment(TextField rawTf, string incoming)
        {
            // Null or empty text passes through unchanged, and so does all text while polishing is
            // off.
            if (!Enabled || string.IsNullOrEmpty(incoming))
            {
                return incoming;
            }

            // Only the field's direct parent is compared with the HUD URL, so a HUD readout nested
            // one level deeper gets the general cleaning instead.
            if (rawTf != null && rawTf.gOwner != null)
            {
                GObject owner = rawTf.gOwner;
                GComponent parent = owner.parent;
                if (parent != null)
                {
                    string parentUrl = parent.resourceURL ?? string.Empty;
                    if (parentUrl == WorldHudParentResourceUrl)
                    {
                        if (owner.name == WorldHudDateFieldName)
                        {
                            return TextCleaner.FormatHudWorldDate(incoming);
                        }

                        if (owner.name == WorldHudSectClockFieldName)
                        {
                            return TextCleaner.FormatHudSectClock(incoming);
                        }

                        if (owner.name == WorldHudTileFieldName)
                        {
                            return TextCleaner.FormatHudTileReadout(incoming);
                        }

                        // The aim field is rewritten only when its trimmed text equals Aim
                        // ignoring case; any other text in it falls through to the sample-package
                        // check and the general cleaner.
                        if (owner.name == WorldHudAimFieldName
                            && incoming.Trim().Equals("Aim", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return "Goals";
                        }
                    }

                    // Text whose own object or any of its first seven ancestors comes from the
                    // Sample package gets the sample-window rewrite instead of the general
                    // cleaner.
                    if (IsInsideSamplePackage(owner))
                    {
                        return TextCleaner.RewriteSampleWindowText(incoming);
                    }
                }
            }

            // Default path for all other text, including HUD fields that matched none of the
            // special cases above.
            return TextCleaner.CleanUiText(incoming);
        }

        /// <summary>
        /// Toggle at runtime — restores baked styles when disabled.
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            // Asking for the current state does nothing, so disabling twice does not restore twice
            // and enabling twice does not run a second full pass.
            if (Enabled == enabled)
            {
                return;
            }

            // Enabled is set before the calls below because EnsureDefaultTooltipRichText and
            // PolishComponent both return at once while it is false.
            Enabled = enabled;

            if (!enabled)
            {
                // Disabling puts back every captured text field and icon that is not disposed and
                // empties both tables, so a later enable captures fresh originals.
                RestoreAllSavedStyles();
                return;
            }

            EnsureDefaultTooltipRichText();
            if (GRoot.inst != null)
            {
                // Re-polishes from the root; because of MaxPolishDepth only components up to five
                // levels below GRoot are reached from here.
                PolishComponent(GRoot.inst, 0);
            }
        }

        /// <summary>
        /// Gives each direct text field of the shared tooltip window UBB markup, an outline of at
        /// least 1 pixel and line spacing of at least 3, capturing the field first; thicker
        /// outlines and wider spacing are kept as they are.
        /// </summary>
        internal static void EnsureDefaultTooltipRichText()
        {
            if (!Enabled || GRoot.inst == null || GRootDefaultTooltipField == null)
            {
                return;
            }

            try
            {
                GComponent tip = GRootDefaultTooltipField.GetValue(GRoot.inst) as GComponent;
                if (tip == null)
                {
                    return;
                }

                for (int i = 0; i < tip.numChildren; i++)
                {
                    GTextField tf = tip.GetChildAt(i) as GTextField;
                    if (tf == null)
                    {
                        continue;
                    }

                    CaptureStyle(tf);
                    tf.UBBEnabled = true;
                    if (tf.stroke < 1)
                    {
                        tf.stroke = 1;
                        tf.strokeColor = new Color(0.05f, 0.04f, 0.03f, 0.95f);
                    }

                    // The format object is edited and then assigned back through textFormat so the
                    // field picks up the new spacing.
                    TextFormat fmt = tf.textFormat;
                    if (fmt != null && fmt.lineSpacing < 3)
                    {
                        fmt.lineSpacing = 3;
                        tf.textFormat = fmt;
                    }
                }
            }
            catch
            {
                // Leave stock tooltips if FairyGUI layout differs.
            }
        }

        /// <summary>
        /// Applies every matching rule to one component and then walks its direct children: text
        /// inputs get an inset, plain non-rich text fields get the single-line check, and child
        /// components recurse with depth plus one. Some matches end the call early, and then the
        /// children are not visited.
        /// </summary>
        internal static void PolishComponent(GComponent comp, int depth)
        {
            if (!Enabled || comp == null || comp.isDisposed || depth > MaxPolishDepth)
            {
                return;
            }

            string url = comp.resourceURL ?? string.Empty;
            string typeFull = comp.GetType().FullName ?? string.Empty;

            // Disciple heads are handled entirely by their own routine and the call returns, so
            // neither the generic button rule nor the child walk touches them.
            if (url == DiscipleHeadUrlComponent1
                || url == DiscipleHeadUrlComponent2
                || typeFull.IndexOf("UI_Bnt_NpcHead", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PolishDiscipleHeadButton(comp);
                return;
            }

            // This branch does not return: a compact bar is still tested against the later rules
            // and its children are walked. If the URL matches but the component is not a progress
            // bar, nothing happens here.
            if (url == CompactBarUrl || comp is GProgressBar)
            {
                GProgressBar bar = comp as GProgressBar;
                if (bar != null && (url == CompactBarUrl
                                    || (bar.height <= MaxCompactBarHeight
                                        && bar.width <= MaxCompactBarWidth)))
                {
                    PolishCompactProgressBar(bar);
                }
            }

            // Both diamonds and the command-bar button return after their own styling, so
            // PolishGenericButton never recenters their labels and their children are not walked.
            if (url == WorldHudSmallDiamondUrl || typeFull == WorldHudSmallDiamondType)
            {
                PolishHudSmallDiamond(comp as GButton);
                return;
            }

            if (url == WorldHudLargeDiamondUrl || typeFull == WorldHudLargeDiamondType)
            {
                PolishHudLargeDiamond(comp as GButton);
                return;
            }

            if (url == WorldHudCommandBarUrl || typeFull == WorldHudCommandBarType)
            {
                PolishCommandBarButton(comp as GButton);
                return;
            }

            // The main HUD does not return here, so the loop below also walks its children.
            if (url == WorldHudPanelUrl || typeFull == WorldHudPanelType)
            {
                PolishMainHudFields(comp);
            }

            // The type name is compared exactly as written; its child n25 gets an outline of at
            // least 2 pixels and single-line shrinking.
            if (typeFull == "XiaWorld.UI.InGame.UI_sesson")
            {
                GTextField sessonReadout = comp.GetChild("n25") as GTextField;
                if (sessonReadout != null)
                {
                    ApplyCrispOutline(
                        sessonReadout,
                        2,
                        new Color(0.10f, 0.06f, 0.03f),
                        singleLineShrink: true);
                }
            }

            if (url == ScrollPageUrl || url == TabPageUrl || url == WindowQuestStatusUrl)
            {
                PolishRichNarrativePanel(comp);
            }

            // Any button that reaches this point goes through the size-based label rules.
            GButton btn = comp as GButton;
            if (btn != null)
            {
                PolishGenericButton(btn);
            }

            int count = comp.numChildren;
            for (int i = 0; i < count; i++)
            {
                GObject child = comp.GetChildAt(i);
                if (child == null)
                {
                    continue;
                }

                // Inputs are tested before plain text fields because a GTextInput is also a
                // GTextField, as the CaptureStyle call on inputs shows; rich text fields are kept
                // out of the single-line rule.
                GTextInput input = child as GTextInput;
                if (input != null)
                {
                    PolishTextInputInset(comp, input);
                    continue;
                }

                GTextField tf = child as GTextField;
                if (tf != null && !(tf is GRichTextField))
                {
                    PolishSingleLineOverflowIfApplicable(tf);
                    continue;
                }

                GComponent childComp = child as GComponent;
                if (childComp != null)
                {
                    PolishComponent(childComp, depth + 1);
                }
            }
        }

        /// <summary>
        /// Makes each direct text field of a portrait button single-line, auto-sized both ways and
        /// shadowless. The level field n11 is forced to a light fill, a 2 pixel dark outline and
        /// centered alignment; the other fields only have their outline raised to 2 when thinner.
        /// The cultivation bar n9 then gets the compact bar styling.
        /// </summary>
        private static void PolishDiscipleHeadButton(GComponent headBtn)
        {
            for (int i = 0; i < headBtn.numChildren; i++)
            {
                GTextField tf = headBtn.GetChildAt(i) as GTextField;
                if (tf == null)
                {
                    continue;
                }

                CaptureStyle(tf);
                tf.singleLine = true;
                tf.autoSize = AutoSizeType.Both;
                tf.shadowOffset = Vector2.zero;

                if (tf.gOwner != null && tf.gOwner.name == DiscipleLevelFieldName)
                {
                    tf.color = new Color(0.99f, 0.95f, 0.84f, 1f);
                    tf.stroke = 2;
                    tf.strokeColor = new Color(0.08f, 0.05f, 0.02f, 0.98f);
                    tf.align = AlignType.Center;
                    tf.verticalAlign = VertAlignType.Middle;
                }
                else if (tf.stroke < 2)
                {
                    tf.stroke = 2;
                    tf.strokeColor = new Color(0.10f, 0.05f, 0.03f, 0.96f);
                }
            }

            GProgressBar cultivationBar = headBtn.GetChild(DiscipleCultivationBarName) as GProgressBar;
            if (cultivationBar != null)
            {
                PolishCompactProgressBar(cultivationBar);
            }
        }

        /// <summary>
        /// Reaches the bar's title field through reflection and gives it a light fill, a 2 pixel
        /// dark outline, single-line auto-size and centering. On bars wider than 12 the title spans
        /// the bar less 2 pixels on each side, e.g. width 100 gives x 2 and width 96. Any exception
        /// is swallowed, and the changes already made stay.
        /// </summary>
        private static void PolishCompactProgressBar(GProgressBar bar)
        {
            if (bar == null || ProgressTitleField == null)
            {
                return;
            }

            try
            {
                GTextField tf = ProgressTitleField.GetValue(bar) as GTextField;
                if (tf == null)
                {
                    return;
                }

                CaptureStyle(tf);
                tf.color = new Color(0.99f, 0.95f, 0.84f, 1f);
                tf.stroke = 2;
                tf.strokeColor = new Color(0.08f, 0.05f, 0.02f, 0.98f);
                tf.singleLine = true;
                tf.autoSize = AutoSizeType.Both;
                tf.align = AlignType.Center;
                tf.verticalAlign = VertAlignType.Middle;

                if (bar.width > 12f)
                {
                    tf.x = 2f;
                    tf.width = bar.width - 4f;
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Narrows the label to 70 percent of the button width, at least 30, and centers it: a 60
        /// wide button gives width 42 at x 9, a 40 wide one width 30 at x 5. A label lower than 58
        /// percent of the height is raised to 55 percent, so on a 60 high button any y above 34.8
        /// becomes 33.
        /// </summary>
        private static void PolishHudSmallDiamond(GButton btn)
        {
            if (btn == null)
            {
                return;
            }

            GTextField tf = btn.GetTextField();
            if (tf == null)
            {
                return;
            }

            CaptureStyle(tf);
            float innerW = Mathf.Max(30f, Mathf.Round(btn.width * 0.70f));
            tf.width = innerW;
            tf.x = Mathf.Round((btn.width - innerW) * 0.5f);
            if (tf.y > btn.height * 0.58f)
            {
                tf.y = Mathf.Round(btn.height * 0.55f);
            }
            tf.singleLine = true;
            tf.autoSize = AutoSizeType.Both;
            tf.align = AlignType.Center;
            tf.color = new Color(0.95f, 0.98f, 0.99f, 1f);
            tf.stroke = 2;
            tf.strokeColor = new Color(0.04f, 0.10f, 0.13f, 0.98f);
        }

        /// <summary>
        /// Same centering at 72 percent with a minimum of 42 and no vertical change: width 100
        /// gives a 72 wide label at x 14, width 50 gives 42 wide at x 4.
        /// </summary>
        private static void PolishHudLargeDiamond(GButton btn)
        {
            if (btn == null)
            {
                return;
            }

            GTextField tf = btn.GetTextField();
            if (tf == null)
            {
                return;
            }

            CaptureStyle(tf);
            float innerW = Mathf.Max(42f, Mathf.Round(btn.width * 0.72f));
            tf.width = innerW;
            tf.x = Mathf.Round((btn.width - innerW) * 0.5f);
            tf.singleLine = true;
            tf.autoSize = AutoSizeType.Both;
            tf.align = AlignType.Center;
            tf.color = new Color(0.99f, 0.95f, 0.85f, 1f);
            tf.stroke = 2;
            tf.strokeColor = new Color(0.13f, 0.08f, 0.04f, 0.98f);
        }

        private static void PolishCommandBarButton(GButton btn)
        {
            if (btn == null)
            {
                return;
            }

            // The icon is shifted only when it has no saved entry, so the shift happens once: an
            // icon at y 10 and scale 1 moves to y 7 and scale 0.9, and later passes leave it
            // there.
            GLoader icon = btn.GetChild(CommandIconLoaderName) as GLoader;
            if (icon != null && !SavedLoaders.ContainsKey(icon))
            {
                SavedLoaders[icon] = new SavedLoaderBounds
                {
                    Y = icon.y,
                    ScaleX = icon.scaleX,
                    ScaleY = icon.scaleY
                };

                icon.y = icon.y - CommandIconShiftUp;
                // An icon already at 0.88 or smaller on either axis keeps its scale and is only
                // moved up.
                if (icon.scaleX > 0.88f && icon.scaleY > 0.88f)
                {
                    icon.SetScale(
                        icon.scaleX * CommandIconScaleMul,
                        icon.scaleY * CommandIconScaleMul);
                }
            }

            GTextField tf = btn.GetTextField();
            if (tf != null)
            {
                CaptureStyle(tf);
                tf.singleLine = true;
                tf.autoSize = AutoSizeType.Both;
                tf.align = AlignType.Center;
                tf.color = new Color(0.99f, 0.96f, 0.88f, 1f);
                tf.stroke = 2;
                tf.strokeColor = new Color(0.12f, 0.07f, 0.03f, 0.98f);
                // On buttons wider than 12 the label spans the button less 2 pixels on each side.
                if (btn.width > 12f)
                {
                    tf.width = btn.width - 4f;
                    tf.x = 2f;
                }
            }
        }

        /// <summary>
        /// Styles the HUD readouts found by child name and reformats the text they already hold, so
        /// values set before this pass also show the HUD format. Each missing child is skipped on
        /// its own.
        /// </summary>
        private static void PolishMainHudFields(GComponent hud)
        {
            GTextField world = hud.GetChild(WorldHudDateFieldName) as GTextField;
            if (world != null)
            {
                CaptureStyle(world);
                // Only widens: a 180 wide date field becomes 225, while a 240 wide one stays 240.
                if (world.width < WorldHudDateMinWidth)
                {
                    world.width = WorldHudDateMinWidth;
                }
                world.singleLine = true;
                world.autoSize = AutoSizeType.Both;
                world.color = new Color(0.98f, 0.95f, 0.88f, 1f);
                // The outline is set to 1 outright rather than raised, so a thicker baked outline
                // becomes thinner.
                world.stroke = 1;
                world.strokeColor = new Color(0.10f, 0.06f, 0.03f, 0.95f);
                world.shadowOffset = Vector2.zero;
                if (!string.IsNullOrEmpty(world.text))
                {
                    world.text = TextCleaner.FormatHudWorldDate(world.text);
                }
            }

            GTextField sect = hud.GetChild(WorldHudSectClockFieldName) as GTextField;
            if (sect != null)
            {
                CaptureStyle(sect);
                if (sect.width < WorldHudSectClockMinWidth)
                {
                    sect.width = WorldHudSectClockMinWidth;
                }
                sect.singleLine = true;
                sect.autoSize = AutoSizeType.Both;
                sect.color = new Color(0.98f, 0.95f, 0.88f, 1f);
                sect.stroke = 1;
                sect.strokeColor = new Color(0.10f, 0.06f, 0.03f, 0.95f);
                sect.shadowOffset = Vector2.zero;
                if (!string.IsNullOrEmpty(sect.text))
                {
                    sect.text = TextCleaner.FormatHudSectClock(sect.text);
                }
            }

            GTextField aim = hud.GetChild(WorldHudAimFieldName) as GTextField;
            if (aim != null
                && !string.IsNullOrEmpty(aim.text)
                && aim.text.Trim().Equals("Aim", System.StringComparison.OrdinalIgnoreCase))
            {
                aim.text = "Goals";
            }

            // The n90 readout gets an outline of at least 2 pixels and single-line shrinking.
            GTextField worldCount = hud.GetChild("n90") as GTextField;
            if (worldCount != null)
            {
                ApplyCrispOutline(
                    worldCount,
                    2,
                    new Color(0.08f, 0.06f, 0.03f, 0.98f),
                    singleLineShrink: true);
            }

            GTextField tileReadout = hud.GetChild(WorldHudTileFieldName) as GTextField;
            if (tileReadout != null)
            {
                // Leave baked wrap mode alone.
                ApplyCrispOutline(
                    tileReadout,
                    2,
                    new Color(0.06f, 0.06f, 0.06f, 0.96f),
                    singleLineShrink: false);

                if (!string.IsNullOrEmpty(tileReadout.text))
                {
                    tileReadout.text = TextCleaner.FormatHudTileReadout(tileReadout.text);
                }
            }

            // Portraits in this list are styled directly here, whether or not their URL or type
            // matches the head-button checks in PolishComponent.
            GList discipleList = hud.GetChild(DiscipleListName) as GList;
            if (discipleList != null)
            {
                for (int i = 0; i < discipleList.numChildren; i++)
                {
                    GComponent headBtn = discipleList.GetChildAt(i) as GComponent;
                    if (headBtn != null)
                    {
                        PolishDiscipleHeadButton(headBtn);
                    }
                }
            }
        }

        /// <summary>
        /// Only direct text fields of the panel get their spacing raised to 4; spacing already
        /// above 4 is kept.
        /// </summary>
        private static void PolishRichNarrativePanel(GComponent panel)
        {
            for (int i = 0; i < panel.numChildren; i++)
            {
                GTextField tf = panel.GetChildAt(i) as GTextField;
                if (tf == null)
                {
                    continue;
                }

                CaptureStyle(tf);
                TextFormat fmt = tf.textFormat;
                if (fmt != null && fmt.lineSpacing < DefaultNarrativeLineSpacing)
                {
                    fmt.lineSpacing = DefaultNarrativeLineSpacing;
                    tf.textFormat = fmt;
                }
            }
        }

        /// <summary>
        /// Picks one of two label treatments by whether the button shows an icon, taken from its
        /// icon property or from an icon loader child that has a URL. Icon buttons 44 to 105 wide
        /// and 44 to 115 high get a centered light label with an outline of at least 2 pixels;
        /// buttons without icons get the inset recentering below. Buttons outside both ranges are
        /// left alone.
        /// </summary>
        private static void PolishGenericButton(GButton btn)
        {
            GTextField tf = btn.GetTextField();
            if (tf == null)
            {
                return;
            }

            bool hasIcon = !string.IsNullOrEmpty(btn.icon)
                           || (btn.GetChild("icon") is GLoader &&
                               !string.IsNullOrEmpty(((GLoader)btn.GetChild("icon")).url));

            if (hasIcon
                && btn.width >= DiscipleHeadMinSize
                && btn.width <= DiscipleHeadMaxSize
                && btn.height >= DiscipleHeadMinSize
                && btn.height <= DiscipleHeadMaxHeight)
            {
                CaptureStyle(tf);
                tf.singleLine = true;
                tf.autoSize = AutoSizeType.Both;
                tf.align = AlignType.Center;
                tf.color = new Color(0.99f, 0.96f, 0.88f, 1f);
                if (tf.stroke < 2)
                {
                    tf.stroke = 2;
                    tf.strokeColor = new Color(0.08f, 0.05f, 0.03f, 0.96f);
                }
            }
            else if (!hasIcon
                     && btn.width >= GenericLeftLabelMinWidth
                     && btn.height >= GenericLeftLabelMinHeight
                     && btn.height <= GenericLeftLabelMaxHeight
                     && tf.width >= GenericLabelTextMinWidth)
            {
                // Labels containing a line break keep their layout, so multi-line text is not
                // forced onto one line.
                bool multiLine = !string.IsNullOrEmpty(tf.text) && tf.text.IndexOf('\n') >= 0;
                if (!multiLine)
                {
                    // A label counts as centered when its left and right gaps differ by at most 6
                    // and it is center aligned. For a 100 wide button with a label at x 10 and
                    // width 60 the right gap is 30 and the difference 20, so the label moves to x
                    // 6 with width 88.
                    float rightGap = btn.width - (tf.x + tf.width);
                    bool alreadyCentered = Mathf.Abs(tf.x - rightGap) <= 6f
                                             && tf.align == AlignType.Center;
                    if (!alreadyCentered)
                    {
                        // The style is captured only when something changes, so labels that are
                        // already centered leave no entry in the table.
                        CaptureStyle(tf);
                        tf.x = GenericLeftLabelInset;
                        tf.width = btn.width - GenericLeftLabelInset * 2f;
                        tf.align = AlignType.Center;
                        tf.verticalAlign = VertAlignType.Middle;
                        tf.singleLine = true;
                        tf.autoSize = AutoSizeType.Both;
                    }
                }
            }
        }

        /// <summary>
        /// Insets an input that nearly fills a short, wide parent: the parent is at least 60 wide
        /// and at most 44 high, and the input starts left of 7 and is at most 10 narrower than the
        /// parent. A 200 by 30 parent with an input at x 0 and width 200 gives x 8 and width 184,
        /// and since 8 is not below 7 a second pass leaves it alone.
        /// </summary>
        private static void PolishTextInputInset(GComponent parent, GTextInput input)
        {
            if (parent == null || input == null)
            {
                return;
            }

            if (parent.width >= 60f
                && parent.height <= 44f
                && input.x < 7f
                && input.width >= parent.width - 10f)
            {
                CaptureStyle(input);
                input.x = TextInputInset;
                input.width = parent.width - TextInputInset * 2f;
            }
        }

        /// <summary>
        /// Turns a fixed-size short label into a single-line auto-sized one when it is at least 36
        /// wide, at most 30 high, has no line break and is at least 1.4 times as wide as high: 50
        /// by 20 qualifies, while 36 by 30 does not because 36 is under 42. Fields that already
        /// auto-size are skipped.
        /// </summary>
        private static void PolishSingleLineOverflowIfApplicable(GTextField tf)
        {
            if (tf == null
                || tf.width < TextLabelMinWidth
                || tf.height > 30f)
            {
                return;
            }

            if (!string.IsNullOrEmpty(tf.text) && tf.text.IndexOf('\n') >= 0)
            {
                return;
            }

            if (tf.autoSize == AutoSizeType.None && tf.width >= tf.height * 1.4f)
            {
                CaptureStyle(tf);
                tf.singleLine = true;
                tf.autoSize = AutoSizeType.Both;
            }
        }

        /// <summary>
        /// Rewrites the strings of the sample window's direct children and of the rows in its
        /// lists, fills in an empty frame title, and then runs the generic pass on the whole
        /// content pane so the layout rules see the rewritten text.
        /// </summary>
        private static void PolishExampleSampleWindow(Window window)
        {
            GComponent content = window.contentPane;
            if (content == null)
            {
                return;
            }

            GLabel frame = content.GetChild("frame") as GLabel;
            if (frame != null && string.IsNullOrEmpty(frame.title))
            {
                frame.title = "Example Mod - UI Demo";
            }

            for (int i = 0; i < content.numChildren; i++)
            {
                GObject child = content.GetChildAt(i);
                if (child == null)
                {
                    continue;
                }

                // Branch order matters: a button without a title falls through to the later tests
                // and, being a component, has its direct text inputs handled by the last branch;
                // the frame label also ends up in that branch.
                GButton btn = child as GButton;
                if (btn != null && !string.IsNullOrEmpty(btn.title))
                {
                    btn.title = TextCleaner.RewriteSampleWindowText(btn.title);
                    continue;
                }

                if (child is GLabel && child.name != "frame")
                {
                    GLabel lbl = (GLabel)child;
                    if (!string.IsNullOrEmpty(lbl.title))
                    {
                        lbl.title = TextCleaner.RewriteSampleWindowText(lbl.title);
                    }

                    continue;
                }

                if (child is GTextField)
                {
                    GTextField tf = (GTextField)child;
                    if (!string.IsNullOrEmpty(tf.text))
                    {
                        tf.text = TextCleaner.RewriteSampleWindowText(tf.text);
                    }

                    continue;
                }

                // Rows that are buttons get their title and tooltip rewritten plus the button
                // label rules; rows of any other type are skipped.
                if (child is GList)
                {
                    GList list = (GList)child;
                    for (int j = 0; j < list.numChildren; j++)
                    {
                        GButton row = list.GetChildAt(j) as GButton;
                        if (row != null)
                        {
                            if (!string.IsNullOrEmpty(row.title))
                            {
                                row.title = TextCleaner.RewriteSampleWindowText(row.title);
                            }

                            if (!string.IsNullOrEmpty(row.tooltips))
                            {
                                row.tooltips = TextCleaner.RewriteSampleWindowText(row.tooltips);
                            }

                            PolishGenericButton(row);
                        }
                    }

                    continue;
                }

                // Only direct text inputs of other child components are rewritten and inset;
                // deeper text is left to the generic pass and the assignment filter.
                if (child is GComponent)
                {
                    GComponent comp = (GComponent)child;
                    for (int j = 0; j < comp.numChildren; j++)
                    {
                        GTextInput input = comp.GetChildAt(j) as GTextInput;
                        if (input != null)
                        {
                            if (!string.IsNullOrEmpty(input.promptText))
                            {
                                input.promptText = TextCleaner.RewriteSampleWindowText(input.promptText);
                            }

                            if (!string.IsNullOrEmpty(input.text))
                            {
                                input.text = TextCleaner.RewriteSampleWindowText(input.text);
                            }

                            PolishTextInputInset(comp, input);
                        }
                    }
                }
            }

            PolishComponent(content, 0);
        }

        /// <summary>
        /// True for GSQ's Example Mod SampleWindow: Wnd_LuaWindowBase whose
        /// content pane packageItem is "SampleWindow" from the "Sample" package.
        /// </summary>
        private static bool IsExampleSampleWindow(Window window)
        {
            // The window is identified by the plain name of its runtime class, so a subclass with
            // a different name does not match.
            if (window == null
                || window.GetType().Name != "Wnd_LuaWindowBase")
            {
                return false;
            }

            GComponent content = window.contentPane;
            if (content == null || content.packageItem == null)
            {
                return false;
            }

            // A missing package or package name is treated as an empty string here.
            string itemName = content.packageItem.name ?? string.Empty;
            string pkgName = content.packageItem.owner != null
                ? (content.packageItem.owner.name ?? string.Empty)
                : string.Empty;

            if (itemName != "SampleWindow")
            {
                return false;
            }

            // An unknown owner still counts; a named one must be "Sample".
            if (pkgName.Length > 0 && pkgName != "Sample")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks up from the object through its parents, testing at most eight objects, the object
        /// itself and seven ancestors, and reports whether any of them comes from a package named
        /// Sample.
        /// </summary>
        private static bool IsInsideSamplePackage(GObject obj)
        {
            GObject cur = obj;
            int depth = 0;
            while (cur != null && depth++ < 8)
            {
                if (cur.packageItem != null
                    && cur.packageItem.owner != null
                    && cur.packageItem.owner.name == "Sample")
                {
                    return true;
                }

                cur = cur.parent;
            }

            return false;
        }

        /// <summary>
        /// Raises the outline to strokePx only when it is thinner, leaving a thicker baked outline
        /// and its color alone. With singleLineShrink the field becomes single-line and switches to
        /// auto-size both ways only if it had a fixed size.
        /// </summary>
        private static void ApplyCrispOutline(GTextField tf, int strokePx, Color strokeCol, bool singleLineShrink)
        {
            if (tf == null)
            {
                return;
            }

            CaptureStyle(tf);
            if (tf.stroke < strokePx)
            {
                tf.stroke = strokePx;
                tf.strokeColor = strokeCol;
            }

            if (singleLineShrink)
            {
                tf.singleLine = true;
                if (tf.autoSize == AutoSizeType.None)
                {
                    tf.autoSize = AutoSizeType.Both;
                }
            }
        }

        /// <summary>
        /// Called when a control is disposed, so its saved style leaves the tables then and not
        /// only on disable.
        /// </summary>
        internal static void Forget(GObject target)
        {
            // A GTextInput also passes this test, so inputs saved by PolishTextInputInset are
            // dropped here as well.
            GTextField tf = target as GTextField;
            if (tf != null)
            {
                SavedStyles.Remove(tf);
            }

            GLoader loader = target as GLoader;
            if (loader != null)
            {
                SavedLoaders.Remove(loader);
            }
        }

        /// <summary>
        /// Saves every layout and style property the routines here change, once per field; later
        /// calls for the same field return at once, so the first, unpolished values survive. Line
        /// spacing is stored as 0 when the field has no format.
        /// </summary>
        private static void CaptureStyle(GTextField tf)
        {
            if (tf == null || SavedStyles.ContainsKey(tf))
            {
                return;
            }

            TextFormat fmt = tf.textFormat;
            SavedStyles[tf] = new SavedTextStyle
            {
                X = tf.x,
                Y = tf.y,
                Width = tf.width,
                Height = tf.height,
                Color = tf.color,
                Stroke = tf.stroke,
                StrokeColor = tf.strokeColor,
                ShadowOffset = tf.shadowOffset,
                SingleLine = tf.singleLine,
                AutoSize = tf.autoSize,
                Align = tf.align,
                VertAlign = tf.verticalAlign,
                LineSpacing = fmt != null ? fmt.lineSpacing : 0,
                UbbEnabled = tf.UBBEnabled
            };
        }

        /// <summary>
        /// Restores text fields first and icons second. Disposed fields are skipped, and a failure
        /// on one field is swallowed so the rest still restore; both tables are cleared afterwards,
        /// so entries that could not be restored are dropped.
        /// </summary>
        private static void RestoreAllSavedStyles()
        {
            foreach (KeyValuePair<GTextField, SavedTextStyle> kv in SavedStyles)
            {
                GTextField tf = kv.Key;
                if (tf == null || tf.isDisposed)
                {
                    continue;
                }

                SavedTextStyle s = kv.Value;
                try
                {
                    tf.x = s.X;
                    tf.y = s.Y;
                    tf.width = s.Width;
                    tf.height = s.Height;
                    tf.color = s.Color;
                    tf.stroke = s.Stroke;
                    tf.strokeColor = s.StrokeColor;
                    tf.shadowOffset = s.ShadowOffset;
                    tf.singleLine = s.SingleLine;
                    tf.autoSize = s.AutoSize;
                    tf.align = s.Align;
                    tf.verticalAlign = s.VertAlign;
                    tf.UBBEnabled = s.UbbEnabled;
                    // Line spacing is written back only when a format exists, so the 0 stored for
                    // a missing format is never applied.
                    TextFormat fmt = tf.textFormat;
                    if (fmt != null)
                    {
                        fmt.lineSpacing = s.LineSpacing;
                        tf.textFormat = fmt;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            SavedStyles.Clear();

            // Icons get back only their y and scale, the two values PolishCommandBarButton
            // changes.
            foreach (KeyValuePair<GLoader, SavedLoaderBounds> kv in SavedLoaders)
            {
                GLoader loader = kv.Key;
                if (loader == null || loader.isDisposed)
                {
                    continue;
                }

                try
                {
                    loader.y = kv.Value.Y;
                    loader.SetScale(kv.Value.ScaleX, kv.Value.ScaleY);
                }
                catch
                {
                    // ignore
                }
            }

            SavedLoaders.Clear();
        }

        /// <summary>
        /// Holds one value per property the polish routines change: position, size, fill and
        /// outline colors, outline width, shadow, wrapping, auto-size, both alignments, line
        /// spacing and UBB.
        /// </summary>
        private sealed class SavedTextStyle
        {
            internal float X;
            internal float Y;
            internal float Width;
            internal float Height;
            internal Color Color;
            internal int Stroke;
            internal Color StrokeColor;
            internal Vector2 ShadowOffset;
            internal bool SingleLine;
            internal AutoSizeType AutoSize;
            internal AlignType Align;
            internal VertAlignType VertAlign;
            internal int LineSpacing;
            internal bool UbbEnabled;
        }

        private sealed class SavedLoaderBounds
        {
            internal float Y;
            internal float ScaleX;
            internal float ScaleY;
        }
    }
}
