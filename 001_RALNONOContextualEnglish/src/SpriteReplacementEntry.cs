/*
 * Describes one sprite override: which FairyGUI package item it targets, the PNG that replaces it,
 * its size, and a description. Every property is set once in the constructor.
 */
using System;
using BepInEx.Logging;
using FairyGUI;
using HarmonyLib;
using UnityEngine;

namespace RALNONO.ContextualEnglish
{
public sealed class SpriteReplacementEntry
{
    public string Kind { get; private set; }
    public string PackageId { get; private set; }
    public string ItemId { get; private set; }
    public string ResourcePath { get; private set; }
    public string PngFile { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public string Description { get; private set; }

    public SpriteReplacementEntry(string kind, string packageId, string itemId, string resourcePath,
                                  string pngFile, int width, int height, string description)
    {
        Kind = kind;
        PackageId = packageId;
        ItemId = itemId;
        ResourcePath = resourcePath;
        PngFile = pngFile;
        Width = width;
        Height = height;
        Description = description ?? String.Empty;
    }

    /// <summary>
    /// The key trims both ids and treats null as empty, so package "ab" and item "12" give "ab:12".
    /// </summary>
    public string FairyGuiKey { get { return MakeFairyGuiKey(PackageId, ItemId); } }
    public string FairyGuiUrl { get { return "ui://" + PackageId + ItemId; } }

    public static string MakeFairyGuiKey(string packageId, string itemId)
    {
        return (packageId ?? String.Empty).Trim() + ":" + (itemId ?? String.Empty).Trim();
    }
}
}
