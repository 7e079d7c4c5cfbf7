/*
 * Builds copies of some game screens from FairyGUI objects in two packages, InGame and Sample. The
 * InGame screens follow one order: each child is made by Make from a package item, a button's
 * baked title goes through the auto-translator and is set, the child is added to its parent, the
 * top component is added to the root, and only then is ConstructFromResource called on it. The
 * sample window instead sets its texts after construction and is attached to no root. The package
 * properties recreate their package whenever it has left the registry, so screens built after a
 * new host clears the packages still have one.
 */
using FairyGUI;
using UnityEngine;
using XiaWorld.UI.InGame;
using XUnity.AutoTranslator.Plugin.Core;

namespace RALNONO.HostExample
{
    /// <summary>
    /// Builds a few of the game's screens the way the game does: children are made from their
    /// package items with the Chinese text baked into the package, added to their component, and
    /// the component is constructed; the game then sets its own texts.
    /// </summary>
    public static class GameScreens
    {
        /// <summary>
        /// Cached package; the getters below check that it is still registered, because GameHost's
        /// constructor clears all packages.
        /// </summary>
        private static UIPackage _inGame;
        private static UIPackage _sample;

        public static UIPackage InGame
        {
            // Example: a second GameHost runs RemoveAllPackages, GetPackages no longer contains
            // the cached package, so a new InGame package is added and cached; items made earlier
            // stay in the old package's list.
            get { if (_inGame == null || !UIPackage.GetPackages().Contains(_inGame)) _inGame = UIPackage.AddPackage(new UIPackage("0xrxw6g7", "InGame")); return _inGame; }
        }

        public static UIPackage Sample
        {
            get { if (_sample == null || !UIPackage.GetPackages().Contains(_sample)) _sample = UIPackage.AddPackage(new UIPackage("smpl0001", "Sample")); return _sample; }
        }

        /// <summary>
        /// Items are looked up by id within the package and added on first use as Component items
        /// named after T, so all objects built from the same itemId share one PackageItem. The id
        /// defaults to the name.
        /// </summary>
        public static T Make<T>(UIPackage pkg, string itemId, string name, string id = null, float width = 100f, float height = 30f) where T : GObject, new()
        {
            PackageItem item = pkg.GetItems().Find(i => i.id == itemId) ?? pkg.AddItem(PackageItemType.Component, itemId, typeof(T).Name);
            T obj = new T { name = name, id = id ?? name, width = width, height = height };
            obj.packageItem = item;
            GComponent comp = obj as GComponent;
            // Only components that already own a title child, as GLabel, GButton and GProgressBar
            // do from their constructors, get it resized; with the default width 100 the title
            // becomes 90 wide.
            if (comp != null && comp.GetChild("title") != null) comp.GetChild("title").width = width - 10f;
            return obj;
        }

        private static T Button<T>(GComponent parent, string itemId, string name, string id, string bakedTitle) where T : GButton, new()
        {
            T button = Make<T>(InGame, itemId, name, id);
            // The translated title is written while the button still has no parent and before the
            // top component is constructed.
            button.title = Translated(button, bakedTitle);
            parent.AddChild(button);
            return button;
        }

        /// <summary>The auto-translator sees every text the game sets, as it does in the game.</summary>
        private static string Translated(GObject obj, string text)
        {
            AutoTranslationPlugin translator = AutoTranslator.Default as AutoTranslationPlugin;
            // When no auto-translator has started, AutoTranslator.Default is not an
            // AutoTranslationPlugin and the baked text is shown unchanged.
            return translator == null ? text : translator.TranslateComponentText(obj, text);
        }

        public sealed class TitleMenu
        {
            public UI_GameMenu Menu;
            public GButton Start, Load, Settings;
        }

        public static TitleMenu BuildTitleMenu(GRoot root)
        {
            TitleMenu screen = new TitleMenu { Menu = Make<UI_GameMenu>(InGame, "yfwmbr", "GameMenu") };
            // All three buttons use item yfwmbt: the first call adds it and the other two find it,
            // so they share one PackageItem while their names and ids differ.
            screen.Start = Button<UI_MainMenuBnt>(screen.Menu, "yfwmbt", "n6", "n6_yfwm", "开始游戏");
            screen.Load = Button<UI_MainMenuBnt>(screen.Menu, "yfwmbt", "n8", "n8_yfwm", "读取游戏");
            screen.Settings = Button<UI_MainMenuBnt>(screen.Menu, "yfwmbt", "n12", "n12_yfwm", "设置");
            root.AddChild(screen.Menu);
            // Construction comes last, once the menu and all its buttons are in the root's tree.
            screen.Menu.ConstructFromResource(null, 0);
            return screen;
        }

        public sealed class ModList
        {
            public UI_ActiveModList Window;
            public GButton ExampleMod, OtherMod;
        }

        public static ModList BuildModList(GRoot root)
        {
            ModList screen = new ModList { Window = Make<UI_ActiveModList>(InGame, "azeuovox", "ActiveModList") };
            // The list gets an id, n2_vsqv, that differs from its name, while the rows, given a
            // null id, take their names row0 and row1 as ids.
            GList list = Make<GList>(InGame, "modlist", "modlist", "n2_vsqv");
            screen.Window.AddChild(list);
            screen.ExampleMod = Button<UI_CModtxt>(list, "azeuovoy", "row0", null, "示例模组 v1.0.2");
            screen.OtherMod = Button<UI_CModtxt>(list, "azeuovoy", "row1", null, "更多功法 v3.1");
            root.AddChild(screen.Window);
            screen.Window.ConstructFromResource(null, 0);
            return screen;
        }

        public sealed class Hud
        {
            public UI_WindowGameMain Window;
            public GTextField Date, Clock, Tile, Aim;
            public GButton Story, Build, Command, Head;
            public GLoader CommandIcon;
            public GProgressBar Bar;
            public GComponent InputRow;
            public GTextInput Input;
            public GComponent QiMeter;
            public GImage Wheel;
        }

        public static Hud BuildHud(GRoot root)
        {
            Hud hud = new Hud { Window = Make<UI_WindowGameMain>(InGame, "el231y", "WindowGameMain", width: 1280f, height: 720f) };
            hud.Date = Field(hud.Window, "n99", 180f);
            hud.Clock = Field(hud.Window, "n43", 160f);
            hud.Tile = Field(hud.Window, "n32", 160f);
            hud.Aim = Field(hud.Window, "n98", 60f);

            GList menu = Make<GList>(InGame, "mainmenu", "MainMenu", "n1_el23");
            hud.Window.AddChild(menu);
            hud.Story = Button<UI_WndBnt_Menu>(menu, "nele25", "Story", null, "故事");
            // The size and text field position change after the title was set, so the title field
            // keeps the width Make gave it for the default 100: 90.
            hud.Story.width = 60f; hud.Story.height = 60f; hud.Story.GetTextField().y = 40f;
            hud.Build = Button<UI_WndBnt_MenuBuild>(hud.Window, "qah58v", "buildbnt", "n69_qah5", "建造");
            hud.Build.width = 80f; hud.Build.height = 80f;

            GList cmds = Make<GList>(InGame, "cmds", "cmds");
            hud.Window.AddChild(cmds);
            hud.Command = Button<UI_cmd_icon>(cmds, "qah58s", "cmd0", null, "拆除");
            hud.CommandIcon = Make<GLoader>(InGame, "cmdicon", "icon", width: 32f, height: 32f);
            hud.CommandIcon.y = 10f;
            // The icon loader is added after the button's title child, so the button ends with two
            // children: title, then icon.
            hud.Command.AddChild(hud.CommandIcon);

            GList heads = Make<GList>(InGame, "lisNpcs", "lisNpcs");
            hud.Window.AddChild(heads);
            hud.Head = Button<UI_Bnt_NpcHead>(heads, "ubwd34", "head0", null, "林");
            GTextField level = Make<GTextField>(InGame, "lvl", "n11");
            hud.Head.AddChild(level);
            // This text is set directly on the field after it is in the tree, without going
            // through Translated.
            level.text = "炼气";

            hud.Bar = Make<GProgressBar>(InGame, "m4p47r", "bar", width: 100f, height: 16f);
            hud.Window.AddChild(hud.Bar);

            hud.InputRow = Make<GComponent>(InGame, "inputrow", "inputrow", width: 200f, height: 30f);
            hud.Input = Make<GTextInput>(InGame, "input", "input", width: 196f, height: 24f);
            hud.InputRow.AddChild(hud.Input);
            hud.Window.AddChild(hud.InputRow);

            hud.QiMeter = Make<GComponent>(InGame, "qimeter", "qimeter");
            hud.Window.AddChild(hud.QiMeter);

            // The wheel is made without Make so its item is an Image item of 64 by 64; Make would
            // add it as a Component item with size 0.
            PackageItem wheelItem = InGame.GetItems().Find(i => i.id == "wheel01") ?? InGame.AddItem(PackageItemType.Image, "wheel01", "wheel", 64, 64);
            hud.Wheel = new GImage { name = "wheel", packageItem = wheelItem };
            hud.Window.AddChild(hud.Wheel);

            root.AddChild(hud.Window);
            hud.Window.ConstructFromResource(null, 0);
            // The texture is read after construction; GetItemAsset loads the image item on the
            // first call and returns the stored texture on later ones.
            hud.Wheel.texture = InGame.GetItemAsset(wheelItem) as NTexture;
            return hud;
        }

        private static GTextField Field(GComponent parent, string name, float width)
        {
            // The item id is the name with a tf prefix, so n99 gives tfn99; every field is 20
            // high.
            GTextField tf = Make<GTextField>(InGame, "tf" + name, name, width: width, height: 20f);
            parent.AddChild(tf);
            return tf;
        }

        public static Wnd_LuaWindowBase BuildSampleWindow()
        {
            Wnd_LuaWindowBase window = new Wnd_LuaWindowBase { name = "SampleWindowHost" };
            GComponent content = Make<GComponent>(Sample, "sw01", "SampleWindow", width: 400f, height: 300f);
            content.packageItem.name = "SampleWindow";
            content.AddChild(Make<GLabel>(Sample, "frame", "frame"));
            GTextField caption = Make<GTextField>(Sample, "cap", "caption", width: 200f, height: 20f);
            content.AddChild(caption);
            GButton toggle = Make<GButton>(Sample, "tgl", "toggle");
            content.AddChild(toggle);
            GComponent inputRow = Make<GComponent>(Sample, "row", "inputRow", width: 200f, height: 30f);
            GTextInput input = Make<GTextInput>(Sample, "in", "input", width: 196f, height: 24f);
            inputRow.AddChild(input);
            content.AddChild(inputRow);
            // The content becomes the window's content pane before it is constructed.
            window.contentPane = content;
            content.ConstructFromResource(null, 0);
            // Unlike the InGame screens, these texts are set after ConstructFromResource and do
            // not go through Translated.
            caption.text = "这是一个Label";
            toggle.title = "啊啊啊";
            input.text = "输入框";
            return window;
        }

        /// <summary>Loads a Resources texture the way the game's code does.</summary>
        public static Texture2D LoadTitleLogo()
        {
            // A texture is registered under the path only when nothing loads from it, and the path
            // is loaded again, so a texture registered there earlier is the one returned.
            if (Resources.Load("UI/Title/Logo", typeof(Texture2D)) == null) Resources.Register("UI/Title/Logo", new Texture2D(128, 32, TextureFormat.ARGB32, false) { name = "UI/Title/Logo (game)" });
            return (Texture2D)Resources.Load("UI/Title/Logo", typeof(Texture2D));
        }
    }
}
