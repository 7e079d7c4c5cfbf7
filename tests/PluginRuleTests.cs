/*
 * Checks the plug-in's building blocks directly, without a running host. It covers the rule,
 * glossary, terminology and sprite catalogs read from small temporary files, classification of
 * controls on screens built under a fresh GRoot, and the static text and tooltip helpers. Each
 * catalog test writes its own rows, so the expected counts and matches come from those rows alone.
 */
using System;
using System.IO;
using FairyGUI;
using RALNONO.ContextualEnglish;
using RALNONO.HostExample;
using XiaWorld.UI.InGame;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>The rules, catalogs and classification the plug-in's jobs rest on.</summary>
    public sealed class PluginRuleTests
    {
        /// <summary>
        /// The static constructor runs once, before the first test in the class.
        /// </summary>
        static PluginRuleTests()
        {
            // Resolves the plug-in's types to the assembly loaded from the game folder.
            Assert.NotNull(PluginGame.Path);
        }

        /// <summary>
        /// Writes the text into a new temporary folder and returns the full path for the catalog
        /// loaders.
        /// </summary>
        private static string WriteTemp(string name, string text)
        {
            string path = Path.Combine(Repo.TempDir(), name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void RuleCatalogReadsBothRowFormsDropsUnknownScopesAndMatchesPrefixesAtBoundaries()
        {
            // Five-column rows take their scope from the kind, and six-column rows name it first;
            // the row naming an unknown scope is dropped. Mod||Mods gives two prefix entries, so
            // the prefix count is 3.
            RuleCatalog rules = RuleCatalog.Load(WriteTemp("rules.tsv",
                "exact\tStart\tBegin\tp\tn\n" +
                "prefix\tMod||Mods\tMod\tp\tn\n" +
                "prefix\tMod Loader\tLoader\tp\tn\n" +
                "nowhere\texact\tX\tY\tp\tn\n"));
            Assert.Equal(1, rules.ExactCount);
            Assert.Equal(3, rules.PrefixCount);
            // Exact matching ignores case, and a rule answers only in its own scope.
            Assert.Equal("Begin", rules.FindForScope(ContextualScope.TitleMenu, "start").GetLabel());
            Assert.Null(rules.FindForScope(ContextualScope.ModScreen, "Start"));
            // 'Mod Loader v2' takes the Mod Loader rule, and the remaining ' v2' is kept. 'Modder'
            // has no match because a prefix must end at a word boundary.
            Assert.Equal("Loader v2", rules.FindForScope(ContextualScope.ActiveModRow, "Mod Loader v2").GetLabel());
            Assert.Equal("Mod 2", rules.FindForScope(ContextualScope.ActiveModRow, "Mod 2").GetLabel());
            Assert.Null(rules.FindForScope(ContextualScope.ActiveModRow, "Modder"));
            Assert.Null(rules.FindForScope(ContextualScope.TitleMenu, "Mod 2"));
        }

        [Fact]
        public void LabelSuffixesKeepOnlyAVersionFromChineseAndDropPunctuation()
        {
            // The label is joined with whatever survives of the suffix. From Chinese only a
            // version survives, re-spaced as V2.10%; punctuation alone leaves the bare label, and
            // an empty label stays empty.
            ContextRule rule = new ContextRule(ContextualScope.ActiveModRow, true, "Example Mod", "", "");
            Assert.Equal("Example Mod V2.10%", new RuleMatch(rule, "（版本 V 2.10%）").GetLabel());
            Assert.Equal("Example Mod", new RuleMatch(rule, "（测试）").GetLabel());
            Assert.Equal("Example Mod", new RuleMatch(rule, "!!").GetLabel());
            Assert.Equal("", new RuleMatch(new ContextRule(ContextualScope.TitleMenu, false, "", "", ""), "x").GetLabel());
        }

        [Fact]
        public void ClassifyNeedsTypeUrlParentAndFieldTogether()
        {
            // Packages are dropped first, so the screens are built against an empty package list.
            GRoot root = new GRoot();
            UIPackage.RemoveAllPackages();
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(root);
            string id;
            Assert.Equal(ContextualScope.TitleMenu, ControlIdentity.Classify(title.Start, out id));
            Assert.Equal("Start Game", id);
            // The right type under the right parent, but the menu has no m_n12 field.
            Assert.Equal(ContextualScope.Other, ControlIdentity.Classify(title.Settings, out id));

            // A plain GButton with the title button's URL and name is not the title button.
            GButton impostor = GameScreens.Make<GButton>(GameScreens.InGame, "yfwmbt", "n8", "n8_yfwm");
            title.Menu.AddChild(impostor);
            Assert.Equal(ContextualScope.Other, ControlIdentity.Classify(impostor, out id));

            GameScreens.ModList mods = GameScreens.BuildModList(root);
            Assert.Equal(ContextualScope.ActiveModRow, ControlIdentity.Classify(mods.ExampleMod, out id));
            ((GList)mods.Window.GetChild("modlist")).id = "n3_other";
            Assert.Equal(ContextualScope.Other, ControlIdentity.Classify(mods.ExampleMod, out id));

            // A HUD menu button whose name is not in the table is Other with an empty label.
            GameScreens.Hud hud = GameScreens.BuildHud(root);
            hud.Story.name = "Unlisted";
            Assert.Equal(ContextualScope.Other, ControlIdentity.Classify(hud.Story, out id));
            Assert.Equal("", id);
        }

        [Fact]
        public void GlossaryMatchesWholeTermsAndReturnsAtMostThreeNotesInFileOrder()
        {
            // || separates aliases. The row of separators alone and the row with an empty note are
            // both dropped, which leaves 4.
            GlossaryCatalog glossary = GlossaryCatalog.Load(WriteTemp("glossary.tsv",
                "Qi||灵气\tQi note.\nDao\tDao note.\nSect\tSect note.\nElixir\tElixir note.\n||\tNo alias.\nEmpty\t\n"));
            Assert.Equal(4, glossary.Count);
            // Whole terms only: 'Qing' does not match Qi, nor 'Daoist' Dao. A Chinese alias
            // matches inside running text.
            Assert.Equal("", glossary.FindNotes("Qing dynasty", "Daoist"));
            Assert.Equal("Qi note.", glossary.FindNotes("浓郁的灵气"));
            // Notes come out in the file's order, not the argument order, and stop at three, so
            // Elixir's note is cut.
            Assert.Equal("Qi note. Dao note. Sect note.", glossary.FindNotes("Elixir", "Sect Dao", "Qi"));
        }

        [Fact]
        public void HudFormattersAndCleanerHandleTheirForms()
        {
            // An era phrase is reduced to season and year, and forms the formatter does not know
            // pass through unchanged.
            Assert.Equal("Spring Yr 3", TextCleaner.FormatHudWorldDate("Spring Era, the 3rd year"));
            Assert.Equal("Tuesday", TextCleaner.FormatHudWorldDate("Tuesday"));
            // The clock formatter drops the trailing U+180E, while the tile formatter and
            // CleanUiText keep it; an already formatted clock comes back unchanged.
            Assert.Equal("Sect Day 4 | 12:00 (Noon)", TextCleaner.FormatHudSectClock("Day 4 12:00 (Noon)\u180E"));
            Assert.Equal("Sect Day 4 | 12:00", TextCleaner.FormatHudSectClock("Sect Day 4 | 12:00"));
            Assert.Equal("Dense Forest\u180E", TextCleaner.FormatHudTileReadout("Forest\nDense Forest\u180E"));
            Assert.Equal("Slot 3", TextCleaner.RewriteSampleWindowText("物品3"));
            // CleanUiText repairs tags, breaks lines around 'Mods:' and fixes 'Hotkey:'. After
            // trimming it maps Aim to Routine, whereas the HUD's aim field shows Goals.
            Assert.Equal("[size=24]Hi[/size] 12:30:45\nMods:\nA, Hotkey: [F]", TextCleaner.CleanUiText("[tele\\=24]Hi[/t] 12:30:45Mods: A, hotkey:[F]"));
            Assert.Equal("Artisan skill increased; Skill", TextCleaner.CleanUiText("A craft Skills upgrading; Skill"));
            Assert.Equal("Routine\u180E", TextCleaner.CleanUiText(" Aim\u180E "));
            // A lost escaped line break and a wrong word count as corrupted; identical text and an
            // empty translation do not.
            Assert.True(TextCleaner.IsCorruptedCacheLine("第一行\\n第二行", "One line"));
            Assert.True(TextCleaner.IsCorruptedCacheLine("技能", "Danker"));
            Assert.False(TextCleaner.IsCorruptedCacheLine("ABC", "ABC"));
            Assert.False(TextCleaner.IsCorruptedCacheLine("设置", ""));
        }

        [Fact]
        public void TooltipsSkipRepeatsAppendLoreOnceAndStayWithinTheLimit()
        {
            // A description that repeats the label, ignoring case, is dropped, and the lore note
            // follows a blank line. Native text equal to the label adds nothing.
            Assert.Equal("Build\n\nLore: Note.", TooltipComposer.Compose("Build", "build", "", "", "Note.", false, false));
            Assert.Equal("Build", TooltipComposer.Compose("Build", "", "", "Build", "", false, true));
            // With the last argument true, the original text is added in gray, without its U+180E.
            Assert.Equal("Tip\n\n[color=#9AA5B4]Original: 建造[/color]",
                TooltipComposer.Compose("", "Tip", "建造\u180E", "", "", false, true));
            // A native tip that already has a Lore line is left as it is; otherwise the new note
            // is appended once.
            Assert.Equal("Qi.\n\nLore: Old.", TooltipComposer.ComposeNativeTooltipWithGlossary("Qi.\n\nLore: Old.", "New.", false));
            Assert.Equal("Qi.\n\nLore: New.", TooltipComposer.ComposeNativeTooltipWithGlossary("Qi.", "New.", false));
            // An over-long tip is cut so that the '...' fits within MaxTooltipLength.
            string longTip = TooltipComposer.Compose(new string('a', 2000), "", "", "", "", false, false);
            Assert.Equal(TooltipComposer.MaxTooltipLength, longTip.Length);
            Assert.EndsWith("...", longTip);
        }

        [Fact]
        public void TerminologyTranslatesTemplatesClausesCompoundsNamesWrappersAndLines()
        {
            // Rows have the kinds exact, template, surname, char with __ELIDE__, and post; the
            // bogus kind loads without error.
            TerminologyCatalog terms = TerminologyCatalog.Load(WriteTemp("terms.tsv",
                "exact\t灵石\tSpirit Stone\nexact\t宗门\tSect\nexact\t明\tMing\n" +
                "template\t{0:P}来到了{1}。\t{0} arrived at {1}.\ntemplate\t{0}个{1}\t{0} x {1}\n" +
                "surname\t林\tLin\nsurname\t欧阳\tOuyang\nchar\t的\t__ELIDE__\npost\tspirit energy\tQi\nbogus\tx\ty\n"));
            string en;
            // The name is built from the surname and an exact term (欧阳 and 明 give Ouyang Ming),
            // and full-width punctuation becomes ASCII.
            Assert.True(terms.TryTranslateOffline("欧阳明来到了宗门。", out en));
            Assert.Equal("Ouyang Ming arrived at Sect.", en);
            Assert.True(terms.TryTranslateOffline("林长老，灵石！", out en));
            Assert.Equal("Elder Lin, Spirit Stone!", en);
            // In the compound, 的 is dropped per the char row, and 个 disappears between the number
            // and the term.
            Assert.True(terms.TryTranslateCompound("宗门的3个灵石", out en));
            Assert.Equal("Sect 3 Spirit Stone", en);
            // Exact matching looks through color and font tags and turns \r\n into \n; a single
            // unknown line makes the whole text fail.
            Assert.True(terms.TryTranslateExact("[color=#FF0000]灵石[/color]", out en));
            Assert.Equal("[color=#FF0000]Spirit Stone[/color]", en);
            Assert.True(terms.TryTranslateExact("灵石\r\n\r\n<font color=#fff>宗门</font>", out en));
            Assert.Equal("Spirit Stone\n\n<font color=#fff>Sect</font>", en);
            Assert.False(terms.TryTranslateExact("灵石\n未知", out en));
            // Unknown names make the whole text fail rather than come back half-translated.
            Assert.False(terms.TryTranslateOffline("大长老来了", out en));
            Assert.Equal("Qi flows", terms.ApplyPostprocessors("spirit energy flows"));
        }

        [Fact]
        public void SpriteCatalogRefusesUnsafeNamesWrongSizesMissingFilesAndUnknownKinds()
        {
            // Sprite row columns are kind, package, item, resource path, file, width, height and
            // description; the file must exist in the folder.
            string dir = Repo.TempDir();
            File.Copy(Repo.PathOf("001_RALNONOContextualEnglish", "data", "Textures", "title-logo.png"), Path.Combine(dir, "logo.png"));
            Func<string, SpriteReplacementCatalog> load = row => SpriteReplacementCatalog.ParseLines(new[] { "# header", row }, dir, true);

            // Backslashes, case, the leading slash, the extension and the trailing space are all
            // normalized, so '\UI\Title.PNG ' is found as 'ui/title'.
            SpriteReplacementCatalog catalog = load("resource\t\t\t\\UI\\Title.PNG \tlogo.png\t128\t32\tLogo");
            SpriteReplacementEntry entry;
            Assert.True(catalog.TryGetResource("ui/title", out entry));
            Assert.Equal("Logo", entry.Description);
            // The file must be a bare name in the folder, and the width and height must be
            // positive and equal to the PNG header's.
            Assert.Throws<InvalidDataException>(() => load("resource\t\t\tUI/X\t../logo.png\t128\t32"));
            Assert.Throws<InvalidDataException>(() => load("resource\t\t\tUI/X\tsub/logo.png\t128\t32"));
            Assert.Throws<InvalidDataException>(() => load("resource\t\t\tUI/X\tlogo.png\t64\t32"));
            Assert.Throws<InvalidDataException>(() => load("resource\t\t\tUI/X\tlogo.png\t0\t32"));
            Assert.Throws<FileNotFoundException>(() => load("resource\t\t\tUI/X\tnone.png\t128\t32"));
            // Rows lacking the columns their kind needs, and short rows, are refused.
            Assert.Throws<InvalidDataException>(() => load("atlas\tp\ti\t\tlogo.png\t128\t32"));
            Assert.Throws<InvalidDataException>(() => load("fairygui\tp\t\t\tlogo.png\t128\t32"));
            Assert.Throws<InvalidDataException>(() => load("resource\tshort row"));

            SpriteReplacementCatalog fairy = load("fairygui\t pkg \titem\t\tlogo.png\t128\t32");
            Assert.True(fairy.TryGetFairyGui("pkg", "item", out entry));
            Assert.True(fairy.TryGetFairyGuiByUrl("ui://pkgitem", out entry));
        }
    }
}
