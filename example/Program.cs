using System;
using FairyGUI;
using UnityEngine;

namespace RALNONO.HostExample
{
    /// <summary>
    /// Host example: starts the plug-in from a game folder as the mod loader would, builds a few
    /// game screens, sets the game's Chinese texts, hovers, clicks and presses keys, and prints
    /// what the player would see. Usage: RALNONO.HostExample.exe GAME_FOLDER
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: RALNONO.HostExample.exe GAME_FOLDER");
                return 1;
            }

            GameHost host = new GameHost(args[0]);
            GameScreens.InGame.AddItem(PackageItemType.Image, "wheel01", "wheel", 64, 64);
            host.StartPlugins();
            host.Frame();

            Console.WriteLine("== Title menu and mod list (labels, tooltips) ==");
            GameScreens.TitleMenu title = GameScreens.BuildTitleMenu(host.Root);
            GameScreens.ModList mods = GameScreens.BuildModList(host.Root);
            PrintLabels(title.Start, title.Load, title.Settings, mods.ExampleMod, mods.OtherMod);
            Hover(host, title.Start);
            Hover(host, title.Settings);

            Console.WriteLine("== In-game HUD (text and layout polish, sprites) ==");
            GameScreens.Hud hud = GameScreens.BuildHud(host.Root);
            hud.Date.text = "Day 33, Feb, Year 1, Mon";
            hud.Clock.text = "Day 12, 06:30, Dawn";
            hud.Tile.text = "Cold(-5°C)\nForest";
            hud.Aim.text = "Aim";
            hud.QiMeter.tooltips = "灵气充沛";
            PrintLabels(hud.Date, hud.Clock, hud.Tile, hud.Aim, hud.Story, hud.Build, hud.Command);
            PrintStyles(hud);
            Hover(host, hud.QiMeter);
            Console.WriteLine("Wheel image texture: " + hud.Wheel.texture.nativeTexture.name);
            Console.WriteLine("Resources.Load(\"UI/Title/Logo\"): " + GameScreens.LoadTitleLogo().name);

            Console.WriteLine("== XUnity component texts ==");
            foreach (string text in new[] { "开始游戏", "林长老来到了青云山。", "开始游戏\n灵气充沛", "林长老", "灵石" })
                Console.WriteLine(Quote(text) + " -> " + Quote(host.Translator.TranslateComponentText(hud.Date, text)));
            string cached;
            Console.WriteLine("Cached \"设置\" after the scrub: " + (host.Translator.TryTranslate("设置", out cached) ? cached : "(gone)"));

            Console.WriteLine("== Example Mod sample window ==");
            Wnd_LuaWindowBase sample = GameScreens.BuildSampleWindow();
            sample.Show();
            Console.WriteLine("Shown with no input: " + (sample.isShowing ? "open" : "suppressed"));
            host.Click();
            sample.Show();
            Console.WriteLine("Shown right after a click: " + (sample.isShowing ? "open" : "suppressed"));
            PrintLabels(sample.contentPane.GetChild("caption"), sample.contentPane.GetChild("toggle"), ((GComponent)sample.contentPane.GetChild("inputRow")).GetChild("input"));

            for (int press = 1; press <= 2; press++)
            {
                for (int i = 0; i < 30; i++) host.Frame();
                Console.WriteLine("== Alt+H (" + press + ") ==");
                host.PressAltH();
                PrintLabels(title.Start, mods.ExampleMod, hud.Story);
                Hover(host, title.Start);
                Hover(host, hud.QiMeter);
                PrintStyles(hud);
                Console.WriteLine("Wheel image texture: " + hud.Wheel.texture.nativeTexture.name);
            }

            Console.WriteLine("== Quit ==");
            host.Quit();
            title.Load.title = "读取游戏";
            Console.WriteLine("After OnDestroy, the game sets " + Quote(title.Load.title) + " and it shows " + Quote(title.Load.Text()));
            return 0;
        }

        private static void PrintLabels(params GObject[] controls)
        {
            foreach (GObject c in controls) Console.WriteLine("  " + c.name + ": " + Quote(c.Text()));
        }

        private static void PrintStyles(GameScreens.Hud hud)
        {
            GTextField small = hud.Story.GetTextField(), large = hud.Build.GetTextField(), cmd = hud.Command.GetTextField();
            GTextField bar = (GTextField)hud.Bar.GetChild("title");
            Console.WriteLine("  small diamond label: x=" + small.x + " w=" + small.width + " y=" + small.y + " stroke=" + small.stroke);
            Console.WriteLine("  large diamond label: x=" + large.x + " w=" + large.width + " stroke=" + large.stroke);
            Console.WriteLine("  command label: w=" + cmd.width + " stroke=" + cmd.stroke + "; icon y=" + hud.CommandIcon.y + " scale=" + hud.CommandIcon.scaleX);
            Console.WriteLine("  progress bar title: x=" + bar.x + " w=" + bar.width + " align=" + bar.align);
            Console.WriteLine("  text input: x=" + hud.Input.x + " w=" + hud.Input.width);
        }

        private static void Hover(GameHost host, GObject control)
        {
            host.Root.HideTooltips();
            control.__rollOver();
            Console.WriteLine("  hover " + control.name + ": " + Quote(host.ShownTooltip));
        }

        private static string Quote(string s)
        {
            return s == null ? "(none)" : "\"" + s.Replace("\n", "\\n") + "\"";
        }
    }
}
