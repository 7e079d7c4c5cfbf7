// Stand-in for the game's own UI classes, generated from its FairyGUI packages. Only the classes
// that the host example and the tests build are here, with the public m_ fields that the plug-in
// looks up by name; a field left null makes the plug-in look the child up by name instead.
using FairyGUI;

namespace XiaWorld.UI.InGame
{
    public class UI_GameMenu : GComponent
    {
        public UI_MainMenuBnt m_n6;
        public UI_MainMenuBnt m_n8;
    }

    public class UI_MainMenuBnt : GButton { }
    public class UI_ActiveModList : GComponent { }
    public class UI_CModtxt : GButton { }

    public class UI_WindowGameMain : GComponent
    {
        public UI_WndBnt_MenuBuild m_buildbnt;
    }

    public class UI_WndBnt_Menu : GButton { }
    public class UI_WndBnt_MenuBuild : GButton { }
    public class UI_cmd_icon : GButton { }
    public class UI_Bnt_NpcHead : GButton { }
}

/// <summary>The game's window for Lua mods, such as the Example Mod's SampleWindow.</summary>
public class Wnd_LuaWindowBase : Window { }
