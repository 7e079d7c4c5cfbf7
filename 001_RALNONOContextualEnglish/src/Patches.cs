/*
 * Harmony patches that send three engine and FairyGUI entry points into the mod. Loaded resources
 * and package images pass through SpriteReplacementManager, and each Window.Show call can be
 * suppressed by UiPolishEngine or followed up by it.
 */
using System;
using HarmonyLib;
using FairyGUI;

namespace RALNONO.ContextualEnglish
{
    [HarmonyPatch(typeof(UnityEngine.Resources), "Load", new Type[] { typeof(string), typeof(Type) })]
    internal static class ResourcesLoadTexturePatch
    {
        // Priority.Last runs this after other postfixes on Resources.Load, and whatever
        // AfterResourceLoaded returns replaces the loaded object.
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(string path, ref UnityEngine.Object __result)
        {
            __result = SpriteReplacementManager.AfterResourceLoaded(path, __result);
        }
    }

    [HarmonyPatch(typeof(UIPackage), "LoadImage", new Type[] { typeof(PackageItem) })]
    internal static class PackageLoadImagePatch
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(UIPackage __instance, PackageItem item)
        {
            SpriteReplacementManager.AfterPackageImageLoaded(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Window), "Show")]
    internal static class WindowShowPatch
    {
        /// <summary>
        /// Returning false skips the original Show; 800 is the value of Priority.First.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        private static bool Prefix(Window __instance)
        {
            return !UiPolishEngine.ShouldSuppressWindowShow(__instance);
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(Window __instance)
        {
            UiPolishEngine.AfterWindowShown(__instance);
        }
    }
}
