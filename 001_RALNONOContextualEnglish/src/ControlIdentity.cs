/*
 * Recognises specific FairyGUI buttons of the host game's UI and sorts them into a
 * ContextualScope, sometimes with a canonical label string. Classify runs three tests in a fixed
 * order. First comes an exact table lookup keyed by parent resource URL and button id. Then come
 * structural checks for mod-list rows, and finally checks for buttons inside particular GLists,
 * whose label comes from the button's name. Every test compares runtime type full names and
 * resource URLs by exact string equality, so a button matches only when its class, its package
 * resource and its place in the tree all agree. All tables are built once in the static
 * constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FairyGUI;

namespace RALNONO.ContextualEnglish
{
    /// <summary>
    /// Holds no mutable state after type initialisation, so its methods need no setup or call
    /// order.
    /// </summary>
    internal static class ControlIdentity
    {
        /// <summary>
        /// Each Type/Url pair names one UI element: the runtime class full name as
        /// GetType().FullName reports it, and the FairyGUI resourceURL of the package item it was
        /// built from. Both must match, so a subclass, or another resource using the same class, is
        /// rejected.
        /// </summary>
        private const string TitleRootType = "XiaWorld.UI.InGame.UI_GameMenu";
        private const string TitleRootUrl = "ui://0xrxw6g7yfwmbr";
        private const string TitleButtonType = "XiaWorld.UI.InGame.UI_MainMenuBnt";
        private const string TitleButtonUrl = "ui://0xrxw6g7yfwmbt";
        private const string ActiveModsRootType = "XiaWorld.UI.InGame.UI_ActiveModList";
        private const string ActiveModsRootUrl = "ui://0xrxw6g7azeuovox";
        private const string ActiveModRowType = "XiaWorld.UI.InGame.UI_CModtxt";
        private const string ActiveModRowUrl = "ui://0xrxw6g7azeuovoy";
        private const string HudRootType = "XiaWorld.UI.InGame.UI_WindowGameMain";
        private const string HudRootUrl = "ui://0xrxw6g7el231y";
        private const string HudMenuButtonType = "XiaWorld.UI.InGame.UI_WndBnt_Menu";
        private const string HudMenuButtonUrl = "ui://0xrxw6g7nele25";
        private const string ThingInfoRootType = "XiaWorld.UI.InGame.UI_Panel_ThingInfo";
        private const string ThingInfoRootUrl = "ui://0xrxw6g7snk12t";
        private const string PracticeTargetButtonType = "XiaWorld.UI.InGame.UI_bnt_ptarget";
        private const string PracticeTargetButtonUrl = "ui://0xrxw6g7gtsug6";
        private const string PainterRootType = "XiaWorld.UI.InGame.UI_WindowPainter";
        private const string PainterRootUrl = "ui://0xrxw6g7icii51";
        private const string PainterButtonType = "XiaWorld.UI.InGame.UI_WndBnt";
        private const string PainterButtonUrl = "ui://0xrxw6g7d8g51x";

        /// <summary>
        /// Resource URLs that IsScopedContainerRoot accepts; the ordinal comparer makes membership
        /// exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ScopedRootUrls;
        /// <summary>
        /// Keyed by root resource URL, a bar, and the button's id, so the same id under two
        /// different roots stays two separate entries.
        /// </summary>
        private static readonly Dictionary<string, DirectButtonSpec> DirectByKey;
        /// <summary>
        /// Keys are the list buttons' name values as they stand; only HUD menu buttons found in the
        /// MainMenu list are looked up here.
        /// </summary>
        private static readonly Dictionary<string, string> HudMenuByName;
        /// <summary>
        /// Keys are the digit strings "0" to "3"; any other name, such as "4", misses, and Classify
        /// then reports Other.
        /// </summary>
        private static readonly Dictionary<string, string> PracticeModeByName;
        /// <summary>
        /// Five entries keyed "0" to "4", each label's suffix one higher than its key, so a button
        /// named "2" gets TalismanTier_3.
        /// </summary>
        private static readonly Dictionary<string, string> PainterTierByName;

        /// <summary>
        /// Runs once before the class is first used; an exception here would leave the type
        /// unusable, because later uses would throw TypeInitializationException.
        /// </summary>
        static ControlIdentity()
        {
            ScopedRootUrls = new HashSet<string>(StringComparer.Ordinal)
            {
                TitleRootUrl,
                ActiveModsRootUrl,
                "ui://0xrxw6g7a1h9mg",
                "ui://0xrxw6g7a1h9mj",
                "ui://0xrxw6g7tifuvnp",
                "ui://0xrxw6g7qale2ovsg",
                HudRootUrl,
                "ui://0xrxw6g7el231z",
                ThingInfoRootUrl,
                PainterRootUrl,
                "ui://0xrxw6g7fak9vnk",
                "ui://0xrxw6g7jq2v2a",
                "ui://0xrxw6g7gzi126",
                "ui://0xrxw6g7lqzs52ow25",
                "ui://0xrxw6g7dq2fovp1",
                "ui://0xrxw6g7qkn8ovp3",
                "ui://0xrxw6g7h4ds2ovss",
                "ui://0xrxw6g7gyliovp3",
                "ui://0xrxw6g7v4kf32",
                "ui://0xrxw6g7faz152ow2m",
                "ui://0xrxw6g7msvn2ovso"
            };
            // Assigned once and never modified afterwards, so every lookup from TryDirectButton
            // reads the same fixed table.
            DirectByKey = BuildDirectSpecs();
            HudMenuByName = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Story", "Hud_Story" },
                { "Zhen", "Hud_Zhen" },
                { "Works", "Hud_Works" },
                { "School", "Hud_School" },
                { "Power", "Hud_Power" },
                { "World", "Hud_World" },
                { "WanXiang", "Hud_WanXiang" },
                { "Help", "Hud_Help" },
                { "System", "Hud_System" }
            };
            PracticeModeByName = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "0", "PracticeMode_Balance" },
                { "1", "PracticeMode_Practice" },
                { "2", "PracticeMode_Mind" },
                { "3", "PracticeMode_Train" }
            };
            PainterTierByName = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "0", "TalismanTier_1" },
                { "1", "TalismanTier_2" },
                { "2", "TalismanTier_3" },
                { "3", "TalismanTier_4" },
                { "4", "TalismanTier_5" }
            };
        }

        /// <summary>
        /// One table row: where a known button lives (root class and URL), what it is (button class
        /// and URL), how it is addressed (id, child name, public field on the root) and what
        /// Classify reports for it.
        /// </summary>
        private sealed class DirectButtonSpec
        {
            internal readonly ContextualScope Scope;
            internal readonly string RootType;
            internal readonly string RootUrl;
            internal readonly string ButtonType;
            internal readonly string ButtonUrl;
            internal readonly string ChildId;
            internal readonly string ChildName;
            internal readonly string FieldName;
            internal readonly string CanonicalLabel;

            internal DirectButtonSpec(
                ContextualScope scope,
                string rootType,
                string rootUrl,
                string buttonType,
                string buttonUrl,
                string childId,
                string childName,
                string fieldName,
                string canonicalLabel)
            {
                Scope = scope;
                RootType = rootType;
                RootUrl = rootUrl;
                ButtonType = buttonType;
                ButtonUrl = buttonUrl;
                ChildId = childId;
                ChildName = childName;
                FieldName = fieldName;
                CanonicalLabel = canonicalLabel;
            }
        }

        /// <summary>
        /// True only for a non-null component whose own resourceURL is in ScopedRootUrls; a null or
        /// empty URL returns false before the set is consulted. Only the URL is compared here,
        /// never the component's class.
        /// </summary>
        internal static bool IsScopedContainerRoot(GComponent root)
        {
            return root != null &&
                !string.IsNullOrEmpty(root.resourceURL) &&
                ScopedRootUrls.Contains(root.resourceURL);
        }

        /// <summary>
        /// Returns the button's scope and, through canonicalLabel, its label. The label is never
        /// null on return, and it is empty for mod rows, command icons, a null button and Other.
        /// </summary>
        internal static ContextualScope Classify(
            GButton button,
            out string canonicalLabel)
        {
            // Set first, so the out parameter is defined even on the early return for a null
            // button.
            canonicalLabel = string.Empty;
            if (button == null)
            {
                return ContextualScope.Other;
            }

            ContextualScope directScope;
            // Direct matches are tried first, so a button in the table gets its fixed scope and
            // label even if a later test could also accept it.
            if (TryDirectButton(button, out directScope, out canonicalLabel))
            {
                return directScope;
            }

            // Reached with canonicalLabel still empty, because a failed TryDirectButton leaves it
            // so; mod rows therefore carry no label.
            if (IsActiveModRow(button))
            {
                return ContextualScope.ActiveModRow;
            }

            // This check is last, so a button in a recognised list whose name is not in the table
            // ends as Other, with the label reset from the failed lookup's null.
            if (TryListHudButton(button, out canonicalLabel))
            {
                return ContextualScope.InGameHud;
            }

            canonicalLabel = string.Empty;
            return ContextualScope.Other;
        }

        /// <summary>
        /// Every one of five checks must pass. The parent has a URL and the button has an id; the
        /// URL|id key is in the table; both classes, the button URL and the child name match; the
        /// root has a public instance field with the listed name. Last, that field, or the named
        /// child when the field is null, must be this very button object.
        /// </summary>
        private static bool TryDirectButton(
            GButton button,
            out ContextualScope scope,
            out string canonicalLabel)
        {
            scope = ContextualScope.Other;
            canonicalLabel = string.Empty;
            // Only the direct parent is examined, so a button nested more than one level below its
            // root is never a direct match.
            GComponent root = button.parent;
            if (root == null ||
                string.IsNullOrEmpty(root.resourceURL) ||
                string.IsNullOrEmpty(button.id))
            {
                return false;
            }

            DirectButtonSpec spec;
            string key = root.resourceURL + "|" + button.id;
            if (!DirectByKey.TryGetValue(key, out spec))
            {
                return false;
            }

            // A key hit alone is not accepted: another class or resource reusing the same id under
            // the same root URL is refused here. The root URL already matched through the key, so
            // only the root's class is compared.
            if (button.GetType().FullName != spec.ButtonType ||
                button.resourceURL != spec.ButtonUrl ||
                root.GetType().FullName != spec.RootType ||
                button.name != spec.ChildName)
            {
                return false;
            }

            // Looked up by reflection on the root's runtime type on every call. Only public
            // instance fields are searched, so a private or static field of that name counts as
            // missing and the button is rejected.
            FieldInfo field = root.GetType().GetField(
                spec.FieldName,
                BindingFlags.Public | BindingFlags.Instance);
            if (field == null)
            {
                return false;
            }

            object fieldValue = field.GetValue(root);
            // Requires reference identity, not equality. With a non-null field, the button must be
            // the object stored in it; with a null field, the root's child named ChildName must be
            // this button.
            if (fieldValue != null
                ? !ReferenceEquals(fieldValue, button)
                : !ReferenceEquals(root.GetChild(spec.ChildName), button))
            {
                return false;
            }

            // Outputs are written only after every check has passed, so a false return always
            // leaves Other and an empty label.
            scope = spec.Scope;
            canonicalLabel = spec.CanonicalLabel;
            return true;
        }

        /// <summary>
        /// Accepts three shapes, each fixed first by button class and URL and then by its parent
        /// chain. The first is a row inside the list n2_vsqv named modlist of the active-mod root.
        /// The second is a UI_ModBtn directly under a UI_ModListItem, and the third a
        /// UI_CreatModBtn directly under a UI_CreatMod. Anything else returns false.
        /// </summary>
        private static bool IsActiveModRow(GButton button)
        {
            string type = button.GetType().FullName;
            string url = button.resourceURL;

            if (type == ActiveModRowType && url == ActiveModRowUrl)
            {
                GList list = button.parent as GList;
                // The list's id and its name must both match, so a row of the same class placed in
                // another GList fails here.
                if (list == null || list.id != "n2_vsqv" || list.name != "modlist")
                {
                    return false;
                }
                GComponent parent = list.parent;
                // GetChild("modlist") returning this same list object confirms that the list is
                // the root's own child of that name, not just one with an equal id and name.
                return parent != null &&
                    parent.GetType().FullName == ActiveModsRootType &&
                    parent.resourceURL == ActiveModsRootUrl &&
                    parent.GetChild("modlist") == list;
            }

            // In this case and the next, only the immediate parent is checked, by class and URL;
            // no list or grandparent test applies.
            if (type == "XiaWorld.UI.InGame.UI_ModBtn" &&
                url == "ui://0xrxw6g7a1h9mm")
            {
                GComponent parent = button.parent;
                return parent != null &&
                    parent.GetType().FullName == "XiaWorld.UI.InGame.UI_ModListItem" &&
                    parent.resourceURL == "ui://0xrxw6g7a1h9mj";
            }

            if (type == "XiaWorld.UI.InGame.UI_CreatModBtn" &&
                url == "ui://0xrxw6g7tifuvnq")
            {
                GComponent parent = button.parent;
                return parent != null &&
                    parent.GetType().FullName == "XiaWorld.UI.InGame.UI_CreatMod" &&
                    parent.resourceURL == "ui://0xrxw6g7tifuvnp";
            }

            return false;
        }

        /// <summary>
        /// Handles buttons whose parent is a GList inside a known root. A match needs the button's
        /// class and URL, the list's id or name, and the root's class and URL all at once. In the
        /// first three cases the label comes from the button's name through a map, and an unknown
        /// name returns false. Command icons return true with an empty label.
        /// </summary>
        private static bool TryListHudButton(
            GButton button,
            out string canonicalLabel)
        {
            canonicalLabel = string.Empty;
            string type = button.GetType().FullName;
            string url = button.resourceURL;
            // A button not directly inside a list, or a list with no parent, returns false before
            // any name is compared.
            GList list = button.parent as GList;
            if (list == null)
            {
                return false;
            }

            GComponent root = list.parent;
            if (root == null)
            {
                return false;
            }
            string rootType = root.GetType().FullName;
            string rootUrl = root.resourceURL;

            // Example: a button named "Works" in list n1_el23 named MainMenu under the HUD root
            // yields true with the label Hud_Works; a button named "Extra" in the same place
            // yields false.
            if (type == HudMenuButtonType && url == HudMenuButtonUrl &&
                list.id == "n1_el23" && list.name == "MainMenu" &&
                rootType == HudRootType && rootUrl == HudRootUrl)
            {
                // The ?? guard is needed because Dictionary.TryGetValue throws
                // ArgumentNullException on a null key; with it, an unnamed button simply misses.
                return HudMenuByName.TryGetValue(button.name ?? string.Empty, out canonicalLabel);
            }

            // Either of two list ids is accepted here, and the list's name plays no part in this
            // case.
            if (type == PracticeTargetButtonType && url == PracticeTargetButtonUrl &&
                (list.id == "n47_pp5n" || list.id == "n213_bj7q") &&
                rootType == ThingInfoRootType && rootUrl == ThingInfoRootUrl)
            {
                return PracticeModeByName.TryGetValue(button.name ?? string.Empty, out canonicalLabel);
            }

            // This button class and URL also appear in direct-table entries under other roots, so
            // here the list id and name and the root checks are what select this case.
            if (type == PainterButtonType && url == PainterButtonUrl &&
                list.id == "n65_io5k" && list.name == "n65" &&
                rootType == PainterRootType && rootUrl == PainterRootUrl)
            {
                return PainterTierByName.TryGetValue(button.name ?? string.Empty, out canonicalLabel);
            }

            // Command icons are matched by list name only, in either of two lists, and have no
            // label; the true return still makes Classify report InGameHud.
            if (type == "XiaWorld.UI.InGame.UI_cmd_icon" &&
                url == "ui://0xrxw6g7qah58s" &&
                (list.name == "cmds" || list.name == "buildmenulist") &&
                rootType == HudRootType && rootUrl == HudRootUrl)
            {
                canonicalLabel = string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the direct table from a fixed array. In every spec the field name is "m_"
        /// followed by the child name, and TryDirectButton reads that field by reflection.
        /// </summary>
        private static Dictionary<string, DirectButtonSpec> BuildDirectSpecs()
        {
            // Ids and child names are independent: the Mod Store entry has id n93_p06n but child
            // name n47, which is why both are stored and both are checked.
            DirectButtonSpec[] specs =
            {
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n32_u3bn", "n32", "m_n32", "Tutorial"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n6_yfwm", "n6", "m_n6", "Start Game"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n67_doa6", "n67", "m_n67", "Land of Illusion"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n8_yfwm", "n8", "m_n8", "Load"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n81_f045", "CustomEditor", "m_CustomEditor", "Realms Palace"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n108_qrsb", "nb", "m_nb", "Epilogue"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n109_nv6f", "n109", "m_n109", "Codex"),
                new DirectButtonSpec(ContextualScope.TitleMenu, TitleRootType, TitleRootUrl, TitleButtonType, TitleButtonUrl, "n93_p06n", "n47", "m_n47", "Mod Store"),

                new DirectButtonSpec(ContextualScope.InGameHud, HudRootType, HudRootUrl, "XiaWorld.UI.InGame.UI_WndBnt_MenuBuild", "ui://0xrxw6g7qah58v", "n69_qah5", "buildbnt", "m_buildbnt", "Hud_Build"),
                new DirectButtonSpec(ContextualScope.InGameHud, HudRootType, HudRootUrl, "XiaWorld.UI.InGame.UI_WndBnt_MenuBuild", "ui://0xrxw6g7qah58v", "n151_iiod", "searchbnt", "m_searchbnt", "Hud_Orders"),
                new DirectButtonSpec(ContextualScope.InGameHud, HudRootType, HudRootUrl, "XiaWorld.UI.InGame.UI_WndBnt_MenuBuild", "ui://0xrxw6g7qah58v", "n148_to7q", "producebnt", "m_producebnt", "Hud_Craft"),
                new DirectButtonSpec(ContextualScope.InGameHud, HudRootType, HudRootUrl, HudMenuButtonType, HudMenuButtonUrl, "n103_nyy5", "n103", "m_n103", "Hud_Minimap"),
                new DirectButtonSpec(ContextualScope.InGameHud, "XiaWorld.UI.InGame.UI_GameMainList", "ui://0xrxw6g7el231z", HudMenuButtonType, HudMenuButtonUrl, "n18_ea8g", "n18", "m_n18", "Hud_Blueprints"),
                new DirectButtonSpec(ContextualScope.InGameHud, ThingInfoRootType, ThingInfoRootUrl, "XiaWorld.UI.InGame.UI_JieZhenBnt", "ui://0xrxw6g76fveovrn", "n191_yre5", "jiezhen", "m_jiezhen", "Panel_DeployArray"),
                new DirectButtonSpec(ContextualScope.InGameHud, ThingInfoRootType, ThingInfoRootUrl, "XiaWorld.UI.InGame.UI_JieZhenBnt", "ui://0xrxw6g76fveovrn", "n196_bvv4", "jiezhenc", "m_jiezhenc", "Panel_DisbandArray"),
                new DirectButtonSpec(ContextualScope.InGameHud, ThingInfoRootType, ThingInfoRootUrl, "XiaWorld.UI.InGame.UI_EnterBnt", "ui://0xrxw6g7rvujjd", "n226_sw03", "tuna", "m_tuna", "Panel_BodyBreathing"),

                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_WindowGameDiy", "ui://0xrxw6g7fak9vnk", "XiaWorld.UI.InGame.UI_Checkbox", "ui://0xrxw6g7hdhl1a", "n179_qx12", "n35", "m_n35", "NewGame_ImmortalMode"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_WindowGameDiy", "ui://0xrxw6g7fak9vnk", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n274_i3u6", "n274", "m_n274", "NewGame_HeavenlyChaos"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_WindowGameDiy", "ui://0xrxw6g7fak9vnk", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n267_mvpf", "n267", "m_n267", "NewGame_MapTerrain"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_WindowGameDiy", "ui://0xrxw6g7fak9vnk", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n186_qx12", "n186", "m_n186", "NewGame_ExportSeed"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_WindowGameDiy", "ui://0xrxw6g7fak9vnk", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n187_qx12", "n187", "m_n187", "NewGame_ImportSeed"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_NpcPropertyPanel", "ui://0xrxw6g7jq2v2a", PainterButtonType, PainterButtonUrl, "n48_izp4", "n48", "m_n48", "NewGame_RandomizeNpc"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_NpcPropertyPanel", "ui://0xrxw6g7jq2v2a", PainterButtonType, PainterButtonUrl, "n78_k319", "n78", "m_n78", "NewGame_Reincarnator"),
                new DirectButtonSpec(ContextualScope.NewGameMenu, "XiaWorld.UI.InGame.UI_NpcGenerate", "ui://0xrxw6g7gzi126", "XiaWorld.UI.InGame.UI_EnterBnt", "ui://0xrxw6g7rvujjd", "n49_izp4", "entergame", "m_entergame", "NewGame_Embark"),

                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_SelectSP", "ui://0xrxw6g7lqzs52ow25", "XiaWorld.UI.InGame.UI_Button", "ui://0xrxw6g7hdhl18", "n110_mwn6", "n110", "m_n110", "Alchemy_Confirm"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_SelectSP", "ui://0xrxw6g7lqzs52ow25", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n114_ium5", "search", "m_search", "Alchemy_Filter"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_MakeFabaoWindow", "ui://0xrxw6g7dq2fovp1", "XiaWorld.UI.InGame.UI_MakeFabaoBtn", "ui://0xrxw6g7dq2fovp2", "n2_dq2f", "normal", "m_normal", "Fabao_Standard"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_MakeFabaoWindow", "ui://0xrxw6g7dq2fovp1", "XiaWorld.UI.InGame.UI_MakeFabaoBtn", "ui://0xrxw6g7dq2fovp2", "n4_dq2f", "make", "m_make", "Fabao_Prototype"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_MakeFabaoWindow", "ui://0xrxw6g7dq2fovp1", "XiaWorld.UI.InGame.UI_MakeFabaoBtn", "ui://0xrxw6g7dq2fovp2", "n5_dq2f", "doublemake", "m_doublemake", "Fabao_Reforge"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_FabaoHeLianWindow", "ui://0xrxw6g7qkn8ovp3", "XiaWorld.UI.InGame.UI_EnterBnt", "ui://0xrxw6g7rvujjd", "n143_bpyo", "confirm", "m_confirm", "HeLian_Combine"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CangJingGeWindow", "ui://0xrxw6g7h4ds2ovss", "XiaWorld.UI.InGame.UI_Button", "ui://0xrxw6g7hdhl18", "n12_lz37", "copyall", "m_copyall", "Pavilion_Learn"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CangJingGeWindow", "ui://0xrxw6g7h4ds2ovss", "XiaWorld.UI.InGame.UI_Button", "ui://0xrxw6g7hdhl18", "n25_vcpx", "clearall", "m_clearall", "Pavilion_Clear"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_WndBnt3_Freesize", "ui://0xrxw6g7kdkx52ow2i", "n153_aur5", "selectFakeCoreNpc", "m_selectFakeCoreNpc", "Zhen_TestPillar"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n155_est2", "viewallnode2", "m_viewallnode2", "Zhen_Auxiliaries"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_ZhenPropPercent", "ui://0xrxw6g7mi4movqg", "n93_mi4m", "stabiltyinfo", "m_stabiltyinfo", "Zhen_Stability"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_ZhenPropPercent", "ui://0xrxw6g7mi4movqg", "n94_mi4m", "nodecountinfo", "m_nodecountinfo", "Zhen_NodeCap"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_ZhenPropPercent", "ui://0xrxw6g7mi4movqg", "n95_mi4m", "nodepressureinfo", "m_nodepressureinfo", "Zhen_MentalLoad"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_Button", "ui://0xrxw6g7hdhl18", "n39_pdgs", "n39", "m_n39", "Zhen_Export"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_CreateZhen", "ui://0xrxw6g7gyliovp3", "XiaWorld.UI.InGame.UI_Button", "ui://0xrxw6g7hdhl18", "n40_pdgs", "n40", "m_n40", "Zhen_Import"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_WindowSchool", "ui://0xrxw6g7v4kf32", "XiaWorld.UI.InGame.UI_WndBnt_kaizhong", "ui://0xrxw6g7tgv852ow1q", "n60_p73i", "create", "m_create", "School_FoundSect"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_WindowSchool", "ui://0xrxw6g7v4kf32", "XiaWorld.UI.InGame.UI_Checkbox", "ui://0xrxw6g7hdhl1a", "n32_cbrj", "n32", "m_n32", "School_Meals"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_WindowBodyPractice", "ui://0xrxw6g7faz152ow2m", "XiaWorld.UI.InGame.UI_WndBnt3_Freesize", "ui://0xrxw6g7kdkx52ow2i", "n172_k4u6", "n172", "m_n172", "Body_BeginRemold"),
                new DirectButtonSpec(ContextualScope.ModalWindow, "XiaWorld.UI.InGame.UI_WindowGodCity", "ui://0xrxw6g7msvn2ovso", "XiaWorld.UI.InGame.UI_EnterBnt", "ui://0xrxw6g7rvujjd", "n229_cqca", "beginlisten", "m_beginlisten", "Shendao_HearPrayers"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_ModMainWindow", "ui://0xrxw6g7a1h9mg", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n91_a1h9", "game", "m_game", "ModScreen_Workshop"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_ModMainWindow", "ui://0xrxw6g7a1h9mg", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n156_iqu5", "openModUrl", "m_openModUrl", "ModScreen_ItemPage"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_ModMainWindow", "ui://0xrxw6g7a1h9mg", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n116_n819", "modUp", "m_modUp", "ModScreen_Publish"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_ModMainWindow", "ui://0xrxw6g7a1h9mg", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n171_mtcb", "upmod", "m_upmod", "ModScreen_Update"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_ModMainWindow", "ui://0xrxw6g7a1h9mg", "XiaWorld.UI.InGame.UI_WndBnt3", "ui://0xrxw6g7scuo2ovwm", "n170_9pvb", "cancelsub", "m_cancelsub", "ModScreen_Unsubscribe"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_ModMainWindow", "ui://0xrxw6g7a1h9mg", "XiaWorld.UI.InGame.UI_EnterBnt", "ui://0xrxw6g7rvujjd", "n128_bv7o", "more", "m_more", "ModScreen_Store"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_DownModWindow", "ui://0xrxw6g7qale2ovsg", PainterButtonType, PainterButtonUrl, "n202_qale", "alldown", "m_alldown", "ModScreen_DownloadAll"),
                new DirectButtonSpec(ContextualScope.ModScreen, "XiaWorld.UI.InGame.UI_DownModWindow", "ui://0xrxw6g7qale2ovsg", PainterButtonType, PainterButtonUrl, "n203_qale", "allactive", "m_allactive", "ModScreen_EnableAll")
            };

            // Sized to the spec count, so the dictionary never resizes while it is filled.
            Dictionary<string, DirectButtonSpec> result =
                new Dictionary<string, DirectButtonSpec>(specs.Length, StringComparer.Ordinal);
            for (int i = 0; i < specs.Length; i++)
            {
                DirectButtonSpec spec = specs[i];
                // The indexer overwrites instead of throwing, so if two specs shared a root URL
                // and id, the later one would replace the earlier one without any error.
                result[spec.RootUrl + "|" + spec.ChildId] = spec;
            }

            return result;
        }
    }
}
