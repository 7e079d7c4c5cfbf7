/*
 * Swaps game sprites for PNG files listed in a SpriteReplacementCatalog, both for FairyGUI image
 * items and for textures and sprites returned by resource loads. Initialize loads the catalog and
 * sweeps the packages already loaded. NotifyComponentConstructed and AfterPackageImageLoaded
 * handle packages and images that appear later, and AfterResourceLoaded substitutes a resource
 * result. For FairyGUI items, ApplyItemState switches item.texture between a cached custom
 * NTexture and the captured original, keyed by the entry's FairyGuiKey. SetEnabled sweeps again
 * and refreshes on-screen images and loaders, and Shutdown restores originals before releasing the
 * textures it created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using FairyGUI;
using UnityEngine;

namespace RALNONO.ContextualEnglish
{
    /// <summary>
    /// Runtime sprite replacement manager for the RALNONO Dynamic English bundled asset library.
    /// Safe offline replacement layer for FairyGUI atlas tiles and Resources-backed textures.
    /// </summary>
    internal static class SpriteReplacementManager
    {
        private static ManualLogSource _logger;
        private static bool _enabled;
        /// <summary>
        /// UIPackage's non-public _branchIndex, looked up by reflection in Initialize. When the
        /// field is not found this stays null, and HasActiveBranchOverride then always reports no
        /// override.
        /// </summary>
        private static FieldInfo _branchIndexField;

        /// <summary>
        /// Starts empty so every lookup works before Initialize and after a failed load.
        /// </summary>
        private static SpriteReplacementCatalog _catalog =
            new SpriteReplacementCatalog(string.Empty);

        /// <summary>
        /// Package count seen by the last NotifyComponentConstructed sweep. A real count is never
        /// negative, so -1 makes the first call sweep.
        /// </summary>
        private static int _lastKnownPackageCount = -1;
        /// <summary>
        /// Decoded PNGs keyed by file name, so entries naming the same file share one Texture2D.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _loadedTextures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// NTexture wrappers put on items, keyed by FairyGuiKey; ApplyItemState compares
        /// item.texture with these by reference.
        /// </summary>
        private static readonly Dictionary<string, NTexture> _customNTextures =
            new Dictionary<string, NTexture>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The texture each item held before replacement, keyed by FairyGuiKey, put back when
        /// replacement is off.
        /// </summary>
        private static readonly Dictionary<string, NTexture> _originalNTextures =
            new Dictionary<string, NTexture>(StringComparer.OrdinalIgnoreCase);

        public static int CatalogCount { get { return _catalog != null ? _catalog.Count : 0; } }
        public static int ActiveReplacementCount { get; private set; }

        public static void Initialize(string pluginDirectory, bool enabled, ManualLogSource logger)
        {
            _logger = logger;
            _enabled = enabled;
            ActiveReplacementCount = 0;
            _branchIndexField = typeof(UIPackage).GetField(
                "_branchIndex",
                BindingFlags.Instance | BindingFlags.NonPublic);

            string manifestPath = ResolveManifestPath(pluginDirectory);
            // If no manifest is found, the catalog already held is kept. If loading throws, it is
            // replaced by an empty one and only a warning is logged.
            if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
            {
                try
                {
                    _catalog = SpriteReplacementCatalog.Load(manifestPath);
                }
                catch (Exception ex)
                {
                    if (_logger != null)
                    {
                        _logger.LogWarning("SpriteReplacementCatalog load failed: " + ex.Message);
                    }

                    _catalog = new SpriteReplacementCatalog(string.Empty);
                }
            }

            // Not forced: only items with no texture yet get their asset loaded, and only while
            // enabled.
            SweepLoadedPackages(false);
        }

        public static void SetEnabled(bool enabled)
        {
            // Setting the same value does nothing, so Shutdown's call only restores originals when
            // replacement was on.
            if (_enabled == enabled)
            {
                return;
            }

            _enabled = enabled;
            // The forced sweep loads every targeted item's asset before it applies the new state.
            // On-screen objects are refreshed afterwards so they pick up the swapped textures.
            SweepLoadedPackages(true);
            RefreshStageObjects();
        }

        public static void Shutdown()
        {
            // When replacement was on, originals go back onto items here, before the custom
            // NTextures are disposed below, so items are not left holding disposed textures.
            SetEnabled(false);
            foreach (KeyValuePair<string, NTexture> kv in _customNTextures)
            {
                // Errors from disposal are swallowed so one failure does not stop the rest from
                // being released.
                try
                {
                    if (kv.Value != null)
                    {
                        kv.Value.Dispose();
                    }
                }
                catch
                {
                }
            }

            _customNTextures.Clear();
            foreach (KeyValuePair<string, Texture2D> kv in _loadedTextures)
            {
                try
                {
                    if (kv.Value != null)
                    {
                        UnityEngine.Object.Destroy(kv.Value);
                    }
                }
                catch
                {
                }
            }

            _loadedTextures.Clear();
            _originalNTextures.Clear();
            ActiveReplacementCount = 0;
            // Reset so that after a new Initialize the next NotifyComponentConstructed sweeps
            // again.
            _lastKnownPackageCount = -1;
        }

        public static void NotifyComponentConstructed(GComponent component)
        {
            if (_catalog == null || _catalog.FairyGuiCount == 0)
            {
                return;
            }

            List<UIPackage> packages = UIPackage.GetPackages();
            int count = packages != null ? packages.Count : 0;
            // A sweep runs only when the number of loaded packages has changed since the last
            // call, so constructing many components adds no work while no package is added or
            // removed.
            if (count != _lastKnownPackageCount)
            {
                _lastKnownPackageCount = count;
                SweepLoadedPackages(false);
            }
        }

        /// <summary>
        /// Does not check _enabled itself: ApplyItemState installs the replacement when enabled and
        /// restores the original otherwise.
        /// </summary>
        public static void AfterPackageImageLoaded(UIPackage pkg, PackageItem item)
        {
            if (pkg == null || item == null || _catalog == null || _catalog.FairyGuiCount == 0)
            {
                return;
            }

            SpriteReplacementEntry entry;
            if (!_catalog.TryGetFairyGui(pkg.id, item.id, out entry))
            {
                return;
            }

            // An item whose package has an active branch value for it is left untouched.
            if (HasActiveBranchOverride(pkg, item))
            {
                return;
            }

            if (ApplyItemState(entry, item))
            {
                // Counts the cached custom NTextures rather than items, so it can differ from the
                // count a full sweep sets.
                ActiveReplacementCount = _customNTextures.Count;
            }
        }

        public static UnityEngine.Object AfterResourceLoaded(string path, UnityEngine.Object result)
        {
            // When disabled, given a null result or a path the catalog does not list, the original
            // object is returned unchanged.
            if (!_enabled || result == null || string.IsNullOrEmpty(path) || _catalog == null || _catalog.ResourceCount == 0)
            {
                return result;
            }

            SpriteReplacementEntry entry;
            if (!_catalog.TryGetResource(path, out entry))
            {
                return result;
            }

            // Only Texture2D and Sprite results are replaced; other object types pass through.
            if (result is Texture2D)
            {
                Texture2D tex = GetOrLoadTexture(entry);
                if (tex != null)
                {
                    return tex;
                }
            }
            else if (result is Sprite)
            {
                Sprite original = (Sprite)result;
                Texture2D tex = GetOrLoadTexture(entry);
                if (tex != null)
                {
                    // Sprite.pivot is in pixels, while Sprite.Create takes a fraction of the rect:
                    // a 64-wide sprite with pivot x 32 gives 0.5. A zero-sized rect falls back to
                    // the centre.
                    Vector2 pivot = new Vector2(
                        original.rect.width > 0 ? original.pivot.x / original.rect.width : 0.5f,
                        original.rect.height > 0 ? original.pivot.y / original.rect.height : 0.5f);
                    // A new Sprite is built on each such call. It covers the whole replacement
                    // texture and keeps the original pixels-per-unit, so its world size follows
                    // the replacement's pixel size.
                    Sprite replacement = Sprite.Create(
                        tex,
                        new Rect(0, 0, tex.width, tex.height),
                        pivot,
                        original.pixelsPerUnit);
                    replacement.name = original.name;
                    return replacement;
                }
            }

            return result;
        }

        /// <summary>
        /// Visits every Image item of every loaded package that the catalog names and that has no
        /// active branch override, and applies the current enabled state to each. While enabled,
        /// GetItemAsset runs first when forced or when the item has no texture, so ApplyItemState
        /// has a texture to capture. ActiveReplacementCount becomes the number of items that ended
        /// up holding the replacement.
        /// </summary>
        private static void SweepLoadedPackages(bool forceLoadTargetedItems)
        {
            if (_catalog == null || _catalog.FairyGuiCount == 0)
            {
                return;
            }

            List<UIPackage> packages = UIPackage.GetPackages();
            if (packages == null || packages.Count == 0)
            {
                return;
            }

            int active = 0;
            for (int p = 0; p < packages.Count; p++)
            {
                UIPackage pkg = packages[p];
                if (pkg == null)
                {
                    continue;
                }

                List<PackageItem> items = pkg.GetItems();
                if (items == null)
                {
                    continue;
                }

                for (int i = 0; i < items.Count; i++)
                {
                    PackageItem item = items[i];
                    // Only Image items are considered; other item types with a matching id are
                    // skipped.
                    if (item == null || item.type != PackageItemType.Image)
                    {
                        continue;
                    }

                    SpriteReplacementEntry entry;
                    if (!_catalog.TryGetFairyGui(pkg.id, item.id, out entry))
                    {
                        continue;
                    }

                    if (HasActiveBranchOverride(pkg, item))
                    {
                        continue;
                    }

                    if (_enabled && (forceLoadTargetedItems || item.texture == null))
                    {
                        pkg.GetItemAsset(item);
                    }

                    if (ApplyItemState(entry, item))
                    {
                        active++;
                    }
                }
            }

            ActiveReplacementCount = active;
        }

        /// <summary>
        /// Returns true only when the replacement is now on the item. The original is captured
        /// whenever the item does not hold the custom texture, so a reloaded package's own texture
        /// replaces the old one, and a restore cannot bring back the replacement. A disposed custom
        /// texture, or one whose native texture is gone, is rebuilt.
        /// </summary>
        private static bool ApplyItemState(SpriteReplacementEntry entry, PackageItem item)
        {
            if (item == null || item.texture == null)
            {
                return false;
            }

            string key = entry.FairyGuiKey;
            NTexture current;
            _customNTextures.TryGetValue(key, out current);
            if (!object.ReferenceEquals(item.texture, current))
            {
                _originalNTextures[key] = item.texture;
            }

            if (_enabled)
            {
                // A new NTexture is built only when none is cached, or the cached one is disposed
                // or has lost its native texture. The Texture2D under it comes from the shared
                // cache.
                if (current == null || current.disposed || current.nativeTexture == null)
                {
                    Texture2D tex = GetOrLoadTexture(entry);
                    if (tex == null)
                    {
                        return false;
                    }

                    current = new NTexture(tex);
                    _customNTextures[key] = current;
                }

                item.texture = current;
                return true;
            }

            NTexture original;
            // Nothing is restored if no original was ever captured for this key.
            if (_originalNTextures.TryGetValue(key, out original) && original != null)
            {
                item.texture = original;
            }

            return false;
        }

        /// <summary>
        /// Any exception while walking the stage is swallowed, so a failed refresh leaves objects
        /// as they were without stopping SetEnabled.
        /// </summary>
        private static void RefreshStageObjects()
        {
            try
            {
                if (GRoot.inst == null)
                {
                    return;
                }

                RefreshComponentRecursive(GRoot.inst, 0);
            }
            catch
            {
            }
        }

        private static void RefreshComponentRecursive(GComponent comp, int depth)
        {
            // GRoot is depth 0 and a call at depth 13 returns at once, so components nested deeper
            // than 12 levels are not refreshed.
            if (comp == null || depth > 12)
            {
                return;
            }

            int n = comp.numChildren;
            for (int i = 0; i < n; i++)
            {
                GObject child = comp.GetChildAt(i);
                if (child == null)
                {
                    continue;
                }

                GImage image = child as GImage;
                if (image != null && image.packageItem != null && image.packageItem.owner != null)
                {
                    SpriteReplacementEntry entry;
                    if (_catalog.TryGetFairyGui(image.packageItem.owner.id, image.packageItem.id, out entry))
                    {
                        if (image.packageItem.texture != null)
                        {
                            // Takes the item's current texture, which ApplyItemState has already
                            // set to the custom one or the original.
                            image.texture = image.packageItem.texture;
                        }
                    }
                }

                GLoader loader = child as GLoader;
                if (loader != null && !string.IsNullOrEmpty(loader.url))
                {
                    // FairyGUI normalizes the URL before the lookup so it can match the catalog's
                    // FairyGuiUrl keys.
                    string normalized = UIPackage.NormalizeURL(loader.url);
                    SpriteReplacementEntry entry;
                    if (_catalog.TryGetFairyGuiByUrl(normalized, out entry))
                    {
                        string url = loader.url;
                        // Cleared and set back to the same URL, to make the loader take its
                        // content again.
                        loader.url = string.Empty;
                        loader.url = url;
                    }
                }

                GComponent childComp = child as GComponent;
                if (childComp != null)
                {
                    RefreshComponentRecursive(childComp, depth + 1);
                }
            }
        }

        /// <summary>
        /// True only when the package's branch index is in range for item.branches and that slot
        /// holds a non-empty string. A missing field, null branches or any reflection error counts
        /// as no override.
        /// </summary>
        private static bool HasActiveBranchOverride(UIPackage pkg, PackageItem item)
        {
            if (_branchIndexField == null || item.branches == null)
            {
                return false;
            }

            try
            {
                int branch = (int)_branchIndexField.GetValue(pkg);
                return branch >= 0 && branch < item.branches.Length && !string.IsNullOrEmpty(item.branches[branch]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached texture when there is one. Otherwise it reads the whole file, checks
        /// the PNG header size against the manifest width and height again, and decodes it. On any
        /// failure it returns null and caches nothing, so the next call tries again; failures are
        /// logged, except for a missing file. This includes an unsafe name or a missing
        /// BaseDirectory thrown by ResolveSafePngPath.
        /// </summary>
        private static Texture2D GetOrLoadTexture(SpriteReplacementEntry entry)
        {
            Texture2D cached;
            if (_loadedTextures.TryGetValue(entry.PngFile, out cached) && cached != null)
            {
                return cached;
            }

            try
            {
                string path = _catalog.ResolveSafePngPath(entry.PngFile);
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                int actualWidth;
                int actualHeight;
                if (!SpriteReplacementCatalog.TryReadPngDimensions(bytes, out actualWidth, out actualHeight)
                    || actualWidth != entry.Width
                    || actualHeight != entry.Height)
                {
                    if (_logger != null)
                    {
                        _logger.LogWarning("Rejected replacement PNG with invalid header/dimensions: " + entry.PngFile);
                    }

                    return null;
                }

                // Created at the manifest size, then filled from the PNG bytes by LoadImage; if
                // decoding fails, the texture is destroyed rather than kept.
                Texture2D tex = new Texture2D(entry.Width, entry.Height, TextureFormat.ARGB32, false);
                if (!UnityEngine.ImageConversion.LoadImage(tex, bytes, false))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                tex.name = "RALNONO_EN_" + entry.PackageId + "_" + entry.ItemId;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // HideAndDontSave keeps Unity from unloading it as unused or saving it with
                // scenes, so it lives until Shutdown destroys it.
                tex.hideFlags = HideFlags.HideAndDontSave;
                _loadedTextures[entry.PngFile] = tex;
                return tex;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning("Failed loading replacement texture " + entry.PngFile + ": " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Prefers a shared manifest in RALNONO-Dynamic-English\Textures two directories above the
        /// plugin folder, then one in the plugin's own Textures folder. When neither exists it
        /// still returns the shared path, so Initialize's existence check fails and no manifest is
        /// read.
        /// </summary>
        private static string ResolveManifestPath(string pluginDirectory)
        {
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                return string.Empty;
            }

            string sharedPath = Path.GetFullPath(Path.Combine(pluginDirectory, "..\\..\\RALNONO-Dynamic-English\\Textures\\sprite-replacements.tsv"));
            if (File.Exists(sharedPath))
            {
                return sharedPath;
            }

            string local = Path.Combine(pluginDirectory, "Textures\\sprite-replacements.tsv");
            if (File.Exists(local))
            {
                return local;
            }

            return sharedPath;
        }
    }
}
