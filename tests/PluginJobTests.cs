/*
 * Exercises the plug-in's runtime jobs end to end, with the host the constructor starts and
 * Dispose quits. Each test builds game screens under the host's root. It then checks what the
 * plug-in did to their texts, tooltips, layout and sprites, or to the XUnity translator and its
 * settings. Every start, quit and Alt+H press goes through PluginGame.Capture, whose returned text
 * the tests read as the log of that call. A test that quits or restarts mid-way must leave _host
 * holding a running host, because Dispose quits it again.
 */
using System;
using System.IO;
using FairyGUI;
using RALNONO.HostExample;
using UnityEngine;
using XUnity.AutoTranslator.Plugin.Core.Configuration;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>The plug-in's jobs, each through the plug-in as the host example starts it.</summary>
    public sealed class PluginJobTests : IDisposable
    {
        /// <summary>
        /// Replaced whenever a test restarts the plug-in; Dispose quits whichever host it holds
        /// last.
        /// </summary>
        private GameHost _host;
        /// <summary>
        /// Log of the constructor's start, read only by the ready-line test.
        /// </summary>
        private string _startLog;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test begins with a freshly started
        /// plug-in and config.
        /// </summary>
        public PluginJobTests()
        {
            _startLog = PluginGame.Capture(() => _host = PluginGame.Start());
        }

        /// <summary>
        /// Quits _host unconditionally, so a test that quits the host must start it again before
        /// returning.
        /// </summary>
        public void Dispose()
        {
            PluginGame.Capture(_host.Quit);
        }

        [Fact]
        public void StartLogsReadyLineWithCountsBindsConfigAndWritesSpoolEvent()
        {
            // The whole ready line is matched, so each catalog count the plug-in loaded must equal
            // the number given here.
            Assert.Contains("RALNONO Contextual English 2.2.0 ready (rules=8, glossary=2, sprites=2, terms=5, templates=1, compounds=5, surnames=1, post=1)", _startLog);
            // Starting also writes the plug-in's config file, with the Contextual UI section and
            // ShowOriginalChinese set to false.
            string cfg = File.ReadAllText(Path.Combine(PluginGame.Path, "BepInEx", "config", "com.telberio.ralnono.contextualenglish.cfg"));
            Assert.Contains("[Contextual UI]", cfg);
            Assert.Contains("ShowOriginalChinese = false", cfg);

            // The spool folder is created under a temporary working directory, and the plug-in is
            // restarted so that its start writes the event there.
            string cwd = Environment.CurrentDirectory, work = Repo.TempDir();
            try
            {
                Environment.CurrentDirectory = work;
                // Mono's MONO_IOMAP maps the event file's backslash path to nested folders, but not
                // the plug-in's Directory.Exists check, which sees the one folder of that name.
                string spool = Path.Combine(work, "C:", "Apocrypha", "telemetry", "spool"), output;
                // mkdir -p gets both paths: the nested folders the file write lands in and the
                // single backslash-named folder the existence check looks for.
                Repo.Run("/bin/mkdir", "-p \"" + spool + "\" \"" + Path.Combine(work, @"C:\Apocrypha\telemetry\spool") + "\"", out output);
                // Quit then Start reruns start-up against the new working directory; the finally
                // block restores the directory, but the restarted host stays for Dispose.
                PluginGame.Capture(_host.Quit);
                PluginGame.Capture(() => _host = PluginGame.Start());
                string events = File.ReadAllText(Path.Combine(spool, "ralnono-dynamic-english.jsonl"));
                Assert.Contains("\"ev\":\"plugin-ready\"", events);
                // Matched as a literal substring, so the field order and the absence of spaces in
                // the JSON line matter.
                Assert.Contains("\"enabled\":true,\"a\":8,\"b\":2", events);
            }
            finally { Environment.CurrentDirectory = cwd; }
        }

        [Fact]
        public void KnownButtonsGetTheRuleLabelUnknownOnesKeepTheirTextAndModRowsKeepTheirVersion()
        {
            // Building both screens lets the plug-in relabel them; Load then gets Chinese text, to
            // check that a later title assignment is rewritten too.
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(_host.Root);
            GameScreens.ModList mods = GameScreens.BuildModList(_host.Root);
            title.Load.title = "读取游戏";
            Assert.Equal("Found Sect", title.Start.Text());
            Assert.Equal("Load Game", title.Load.Text());
            // Settings keeps its Chinese because Classify puts it in Other: the menu has no m_
            // field for it.
            Assert.Equal("设置", title.Settings.Text());
            // A mod row keeps its version suffix after the rule label, while the unmatched mod row
            // is left untouched.
            Assert.Equal("Example Mod v1.0.2", mods.ExampleMod.Text());
            Assert.Equal("更多功法 v3.1", mods.OtherMod.Text());
        }

        [Fact]
        public void HoverShowsTheComposedTooltipAndAGameTooltipGetsItsLoreNote()
        {
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(_host.Root);
            // __rollOver acts as if the pointer entered the button, and the host records the
            // tooltip that gets shown.
            title.Start.__rollOver();
            Assert.Equal("[color=#F3D37A]Found Sect[/color]\n\nStart a new game: pick a map and found your sect.\n\n" +
                "[color=#8FD4BE]Lore:[/color] A sect is the cultivators' household: its disciples, halls and the land it holds.", _host.ShownTooltip);

            GameScreens.Hud hud = GameScreens.BuildHud(_host.Root);
            // A tooltip the game sets in Chinese is translated and gets its lore note;
            // HideTooltips clears the title tip first, so the next recorded tip is the meter's.
            hud.QiMeter.tooltips = "灵气充沛";
            _host.Root.HideTooltips();
            hud.QiMeter.__rollOver();
            Assert.StartsWith("Abundant Qi\n\n[color=#8FD4BE]Lore:[/color] Qi is the spiritual energy", _host.ShownTooltip);
        }

        [Fact]
        public void ConstructingAScopedScreenRelabelsItsButtonsAndGivesThemTooltips()
        {
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(_host.Root);
            // No hover is needed: construction alone sets the new title and the tooltips.
            Assert.Equal("Found Sect", title.Start.title);
            Assert.Contains("Continue a saved game.", title.Load.tooltips);
            Assert.Contains("Lore:[/color] Saves are kept per sect.", title.Load.tooltips);
        }

        [Fact]
        public void TextPolishReformatsHudReadoutsAndAimBecomesGoals()
        {
            // The texts are set after the HUD is built, so these rewrites come from text
            // assignment, not from construction.
            GameScreens.Hud hud = GameScreens.BuildHud(_host.Root);
            hud.Date.text = "Day 33, Feb, Year 1, Mon";
            hud.Clock.text = "Day 12, 06:30, Dawn";
            hud.Tile.text = "Cold(-5°C)\nForest\nDense Forest";
            hud.Aim.text = "Aim";
            Assert.Equal("Feb 33, Yr 1 | Mon", hud.Date.Text());
            Assert.Equal("Sect Day 12 | 06:30 (Dawn)", hud.Clock.Text());
            // For the tile readout only a space is inserted before the temperature bracket; the
            // lines stay as given.
            Assert.Equal("Cold (-5°C)\nForest\nDense Forest", hud.Tile.Text());
            Assert.Equal("Goals", hud.Aim.Text());
        }

        [Fact]
        public void LayoutPolishRestylesHudControlsOnConstruct()
        {
            // These are the restyled values; the Alt+H test shows the game's own values (text x 0,
            // icon y 10) coming back when the plug-in is off.
            GameScreens.Hud hud = GameScreens.BuildHud(_host.Root);
            GTextField small = hud.Story.GetTextField();
            Assert.Equal(9f, small.x);
            Assert.Equal(42f, small.width);
            Assert.Equal(33f, small.y);
            Assert.Equal(58f, hud.Build.GetTextField().width);
            Assert.Equal(7f, hud.CommandIcon.y);
            Assert.Equal(0.9f, hud.CommandIcon.scaleX, 3);
            // The bar's title field is reached as the child named title.
            GTextField barTitle = (GTextField)hud.Bar.GetChild("title");
            Assert.Equal(AlignType.Center, barTitle.align);
            Assert.Equal(96f, barTitle.width);
            Assert.Equal(8f, hud.Input.x);
            Assert.Equal(184f, hud.Input.width);
        }

        [Fact]
        public void SampleWindowIsSuppressedWithoutInputAndOpensRewrittenRightAfterAClick()
        {
            // Thirty frames without input come first, so no recent click is on record when the
            // window is shown.
            for (int i = 0; i < 30; i++) _host.Frame();
            Wnd_LuaWindowBase sample = GameScreens.BuildSampleWindow();
            // Without a recent click, Show leaves the window hidden.
            PluginGame.Capture(sample.Show);
            Assert.False(sample.isShowing);

            // After a click the same Show goes through, and the window's content has already been
            // rewritten.
            _host.Click();
            sample.Show();
            Assert.True(sample.isShowing);
            Assert.Equal("Standard Caption Sample", sample.contentPane.GetChild("caption").Text());
            Assert.Equal("Toggle Option", sample.contentPane.GetChild("toggle").Text());
            // The input field sits inside the inputRow component, so it is reached through that
            // child.
            Assert.Equal("Type here...", ((GComponent)sample.contentPane.GetChild("inputRow")).GetChild("input").Text());
            Assert.Equal("Example Mod - UI Demo", ((GLabel)sample.contentPane.GetChild("frame")).title);
        }

        [Fact]
        public void ListedImageItemsAndResourceTexturesAreSwappedForThePlaceholders()
        {
            GameScreens.Hud hud = GameScreens.BuildHud(_host.Root);
            // The listed image item gets the placeholder texture; its width of 64 comes from the
            // PNG header that ImageConversion.LoadImage reads.
            Assert.Equal("RALNONO_EN_0xrxw6g7_wheel01", hud.Wheel.texture.nativeTexture.name);
            Assert.Equal(64, hud.Wheel.texture.nativeTexture.width);
            // Resources.Load for the title logo answers with the 128 by 32 placeholder instead of
            // the registered asset.
            Texture2D logo = GameScreens.LoadTitleLogo();
            Assert.StartsWith("RALNONO_EN_", logo.name);
            Assert.Equal(128, logo.width);
            Assert.Equal(32, logo.height);

            // The package is removed (its textures disposed) and loaded again; turning sprites
            // off then restores the new package's own texture.
            PluginGame.Capture(_host.PressAltH);
            hud.Wheel.texture.Dispose();
            UIPackage.RemoveAllPackages();
            PluginGame.Capture(_host.PressAltH);
            hud = GameScreens.BuildHud(_host.Root);
            PluginGame.Capture(_host.PressAltH);
            Assert.Equal("InGame@wheel", hud.Wheel.texture.nativeTexture.name);
            Assert.False(hud.Wheel.texture.disposed);
        }

        [Fact]
        public void XUnityComponentTextsAreOverriddenFromTheCatalogAndSettingsAreForced()
        {
            // Start forces these XUnity settings and adds the spirit energy post-processor entry.
            Assert.False(Settings.IgnoreWhitespaceInDialogue);
            Assert.False(Settings.IgnoreWhitespaceInNGUI);
            Assert.Equal("Qi", Settings.Postprocessors["spirit energy"]);
            // Answers come from the plug-in's catalogs; text with a line break is answered line by
            // line, as the third case shows.
            Assert.Equal("Start Game", _host.Translator.TranslateComponentText(null, "开始游戏"));
            Assert.Equal("Elder Lin arrived at Azure Cloud Mountain.", _host.Translator.TranslateComponentText(null, "林长老来到了青云山。"));
            Assert.Equal("Start Game\nAbundant Qi", _host.Translator.TranslateComponentText(null, "开始游戏\n灵气充沛"));
            Assert.Equal("Spirit Stone", _host.Translator.TranslateComponentText(null, "灵石"));
        }

        [Fact]
        public void OffPassthroughTheOfflineTierIsSkippedAndOnlyTheFastTierAnswers()
        {
            // With the default endpoint the offline tier composes name and term. After a restart
            // with GoogleTranslateV2, the composed text stays Chinese while the exact term still
            // answers.
            Assert.Equal("Elder Lin, Spirit Stone", _host.Translator.TranslateComponentText(null, "林长老，灵石"));
            PluginGame.Capture(_host.Quit);
            PluginGame.Capture(() => _host = PluginGame.Start("GoogleTranslateV2"));
            Assert.Equal("林长老，灵石", _host.Translator.TranslateComponentText(null, "林长老，灵石"));
            Assert.Equal("Elder Lin", _host.Translator.TranslateComponentText(null, "林长老"));
        }

        [Fact]
        public void StartScrubsCorruptedCacheLinesFromFileAndMemory()
        {
            // Only the valid line is left in the cache file, and carriage returns are stripped
            // before comparing so line endings do not matter.
            string cache = File.ReadAllText(Path.Combine(PluginGame.Path, "BepInEx", "Translation", "en", "Text", "_AutoGeneratedTranslations.txt"));
            Assert.Equal("灵石=Spirit Stone\n", cache.Replace("\r", ""));
            string kept;
            // The scrubbed entry is gone from memory as well, not just from the file.
            Assert.False(_host.Translator.TryTranslate("设置", out kept));
            Assert.True(_host.Translator.TryTranslate("灵石", out kept));
        }

        [Fact]
        public void AltHTurnsEverythingOffRestoringTheGameAndOnAgain()
        {
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(_host.Root);
            GameScreens.Hud hud = GameScreens.BuildHud(_host.Root);
            hud.QiMeter.tooltips = "灵气充沛";

            // The log names the new state and the tracked counts, and the config file records
            // Enabled = false.
            string log = PluginGame.Capture(_host.PressAltH);
            Assert.Contains("disabled; tracked controls: ", log);
            Assert.Contains("active sprites: 0.", log);
            Assert.Equal("Start Game", title.Start.Text());
            // Off restores the game's values: no tooltip on the title button, the Chinese meter
            // tip, layout back to x 0 and y 10, and the package's own wheel texture.
            Assert.Null(title.Start.tooltips);
            Assert.Equal("灵气充沛", hud.QiMeter.tooltips);
            Assert.Equal(0f, hud.Story.GetTextField().x);
            Assert.Equal(10f, hud.CommandIcon.y);
            Assert.Equal("InGame@wheel", hud.Wheel.texture.nativeTexture.name);
            Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(PluginGame.Path, "BepInEx", "config", "com.telberio.ralnono.contextualenglish.cfg")));

            // Frames pass between the two presses; the second press reapplies labels, tooltips,
            // layout and the placeholder sprite.
            for (int i = 0; i < 5; i++) _host.Frame();
            log = PluginGame.Capture(_host.PressAltH);
            Assert.Contains("enabled; tracked controls: ", log);
            Assert.Equal("Found Sect", title.Start.Text());
            Assert.Contains("Start a new game", title.Start.tooltips);
            Assert.StartsWith("Abundant Qi", hud.QiMeter.tooltips);
            Assert.Equal(9f, hud.Story.GetTextField().x);
            Assert.Equal("RALNONO_EN_0xrxw6g7_wheel01", hud.Wheel.texture.nativeTexture.name);
        }

        [Fact]
        public void OnDestroyRestoresSpritesAndStylesAndLeavesNoPatch()
        {
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(_host.Root);
            GameScreens.Hud hud = GameScreens.BuildHud(_host.Root);
            // Quitting runs the plug-in's OnDestroy; afterwards the controls show the game's
            // values, and new text assignments come through unchanged.
            PluginGame.Capture(_host.Quit);
            Assert.Equal("InGame@wheel", hud.Wheel.texture.nativeTexture.name);
            Assert.Equal(0f, hud.Story.GetTextField().x);
            title.Load.title = "读取游戏";
            hud.Date.text = "Day 33, Feb, Year 1, Mon";
            Assert.Equal("读取游戏", title.Load.Text());
            Assert.Equal("Day 33, Feb, Year 1, Mon", hud.Date.Text());
            // Started again so that Dispose has a running host to quit.
            PluginGame.Capture(() => _host = PluginGame.Start());
        }
    }
}
