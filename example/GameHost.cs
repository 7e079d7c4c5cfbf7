using System;
using System.IO;
using System.Reflection;
using BepInEx;
using FairyGUI;
using UnityEngine;
using XUnity.AutoTranslator.Plugin.Core;

namespace RALNONO.HostExample
{
    /// <summary>
    /// Does the mod loader's and Unity's part for one game folder: starts the auto-translator,
    /// loads each plug-in DLL from BepInEx/plugins, creates its plug-in class and calls Awake,
    /// then Update once a frame and OnDestroy at the end.
    /// </summary>
    public sealed class GameHost
    {
        private object _plugin;

        public GameHost(string gamePath)
        {
            GamePath = Path.GetFullPath(gamePath);
            Paths.GameRootPath = GamePath;
            UIPackage.RemoveAllPackages();
            Root = new GRoot();
        }

        public string GamePath { get; private set; }
        public GRoot Root { get; private set; }
        public AutoTranslationPlugin Translator { get { return (AutoTranslationPlugin)AutoTranslator.Default; } }

        public void StartPlugins()
        {
            AutoTranslator.Start();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                    _plugin = Activator.CreateInstance(type);
                    Call("Awake");
                }
            }
        }

        /// <summary>One frame: the plug-in's Update sees the input set for it, which then ends.</summary>
        public void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
            Call("Update");
            Input.EndFrame();
        }

        public void Click()
        {
            Input.MouseDownThisFrame.Add(0);
            Frame();
        }

        public void PressAltH()
        {
            Input.HeldKeys.Add(KeyCode.LeftAlt);
            Input.KeysDownThisFrame.Add(KeyCode.H);
            Frame();
            Input.HeldKeys.Clear();
        }

        public void Quit()
        {
            Call("OnDestroy");
        }

        /// <summary>What the player sees in the default tooltip window.</summary>
        public string ShownTooltip
        {
            get { GLabel tip = Root.GetChild("tooltip") as GLabel; return tip == null ? null : tip.GetChild("title").Text(); }
        }

        private void Call(string method)
        {
            MethodInfo m = _plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (m != null) m.Invoke(_plugin, null);
        }
    }

    public static class Shown
    {
        /// <summary>The text a control shows: its title field's display text.</summary>
        public static string Text(this GObject obj)
        {
            GTextField tf = obj as GTextField;
            if (tf == null && obj is GComponent) tf = ((GComponent)obj).GetChild("title") as GTextField;
            return tf == null ? null : tf.displayObject.text;
        }
    }
}
