/*
 * Reads a tab-separated manifest of replacement PNG sprites into three case-insensitive lookup
 * tables, and resolves each listed PNG to a path inside the manifest's folder. Load reads the file
 * and hands its lines to ParseLines. ParseLines checks the column count, the sizes and the file
 * name of each row, can open each PNG to compare its header size with the manifest, and then
 * passes the entry to AddEntry, which indexes it by kind. A bad row throws out of ParseLines, so a
 * partly parsed catalog is never returned. Resource lookups normalize the path the same way
 * AddEntry normalized the stored key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RALNONO.ContextualEnglish
{
    /// <summary>
    /// Catalog for offline sprite replacement assets, parsed from sprite-replacements.tsv.
    /// </summary>
    public sealed class SpriteReplacementCatalog
    {
        /// <summary>
        /// Expected first eight bytes of a PNG file; TryReadPngDimensions compares them byte for
        /// byte before it reads the IHDR size.
        /// </summary>
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Every parsed row in file order, including rows whose key repeats an earlier one, so
        /// Count can exceed FairyGuiCount plus ResourceCount.
        /// </summary>
        private readonly List<SpriteReplacementEntry> _entries = new List<SpriteReplacementEntry>();
        /// <summary>
        /// Keyed by SpriteReplacementEntry.MakeFairyGuiKey of package id and item id; a later row
        /// with the same key overwrites the earlier one here.
        /// </summary>
        private readonly Dictionary<string, SpriteReplacementEntry> _byFairyGuiKey =
            new Dictionary<string, SpriteReplacementEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same FairyGUI entries keyed by their FairyGuiUrl, for callers that only have a
        /// loader URL.
        /// </summary>
        private readonly Dictionary<string, SpriteReplacementEntry> _byFairyGuiUrl =
            new Dictionary<string, SpriteReplacementEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resource entries keyed by NormalizeResourcePath, so the kind of separator, surrounding
        /// slashes and a .png suffix do not affect matching.
        /// </summary>
        private readonly Dictionary<string, SpriteReplacementEntry> _byResourcePath =
            new Dictionary<string, SpriteReplacementEntry>(StringComparer.OrdinalIgnoreCase);

        public string BaseDirectory { get; private set; }
        public int Count { get { return _entries.Count; } }
        public int FairyGuiCount { get { return _byFairyGuiKey.Count; } }
        public int ResourceCount { get { return _byResourcePath.Count; } }
        public IList<SpriteReplacementEntry> Entries { get { return _entries.AsReadOnly(); } }

        public SpriteReplacementCatalog(string baseDirectory)
        {
            // With an empty base directory ResolveSafePngPath throws, so a catalog built this way
            // can be queried but cannot locate files.
            BaseDirectory = baseDirectory ?? string.Empty;
        }

        public static SpriteReplacementCatalog Load(string manifestPath)
        {
            // A missing manifest is not an error: the result is an empty catalog with Count zero.
            if (string.IsNullOrEmpty(manifestPath) || !File.Exists(manifestPath))
            {
                return new SpriteReplacementCatalog(string.Empty);
            }

            // PNG names in the manifest resolve relative to the manifest's own folder, taken from
            // its absolute path.
            string dir = Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? string.Empty;
            string[] lines = File.ReadAllLines(manifestPath, Encoding.UTF8);
            return ParseLines(lines, dir, true);
        }

        /// <summary>
        /// verifyFilesOnDisk needs a non-empty baseDirectory, because each PNG is located through
        /// ResolveSafePngPath.
        /// </summary>
        public static SpriteReplacementCatalog ParseLines(
            IEnumerable<string> lines,
            string baseDirectory,
            bool verifyFilesOnDisk)
        {
            SpriteReplacementCatalog catalog = new SpriteReplacementCatalog(baseDirectory);
            if (lines == null)
            {
                return catalog;
            }

            int lineNo = 0;
            foreach (string raw in lines)
            {
                // Counted before blanks and comments are skipped, so error messages give the
                // 1-based line of the file.
                ++lineNo;
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                string t = raw.Trim();
                // Lines that are only whitespace, or that start with # after trimming, are
                // skipped.
                if (t.Length == 0 || t[0] == '#')
                {
                    continue;
                }

                // Splits the untrimmed line so that a leading tab keeps an empty first column
                // instead of shifting the others. Each column is trimmed on its own: kind, package
                // id, item id, resource path, PNG file, width, height and optional notes.
                string[] c = raw.Split('\t');
                if (c.Length < 7)
                {
                    throw new InvalidDataException(
                        "Malformed sprite-replacements.tsv row at line " + lineNo + ": expected >=7 columns.");
                }

                string kind = c[0].Trim();
                string packageId = c[1].Trim();
                string itemId = c[2].Trim();
                string resourcePath = c[3].Trim();
                string pngFile = c[4].Trim();
                int width;
                int height;
                // Sizes are parsed with the invariant culture and must both be positive; for
                // example "0" or "12px" throws.
                if (!int.TryParse(c[5].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out width) ||
                    !int.TryParse(c[6].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out height) ||
                    width <= 0 ||
                    height <= 0)
                {
                    throw new InvalidDataException(
                        "Invalid dimensions in sprite-replacements.tsv at line " + lineNo + ".");
                }

                ValidateSafeFileName(pngFile, lineNo);
                // Columns after the eighth are ignored.
                string notes = c.Length >= 8 ? c[7].Trim() : string.Empty;

                if (verifyFilesOnDisk)
                {
                    string path = catalog.ResolveSafePngPath(pngFile);
                    if (!File.Exists(path))
                    {
                        throw new FileNotFoundException(
                            "Missing replacement sprite PNG referenced at line " + lineNo + ": " + pngFile,
                            path);
                    }

                    int actualWidth;
                    int actualHeight;
                    // Only the first 24 bytes are read, which is enough for the signature and the
                    // IHDR width and height.
                    if (!TryReadPngDimensions(ReadHeaderBytes(path, 24), out actualWidth, out actualHeight))
                    {
                        throw new InvalidDataException("Invalid PNG signature/IHDR in " + pngFile);
                    }

                    if (actualWidth != width || actualHeight != height)
                    {
                        throw new InvalidDataException(
                            "PNG dimension mismatch for " + pngFile +
                            ": manifest=" + width + "x" + height +
                            ", actual=" + actualWidth + "x" + actualHeight);
                    }
                }

                SpriteReplacementEntry entry = new SpriteReplacementEntry(
                    kind,
                    packageId,
                    itemId,
                    resourcePath,
                    pngFile,
                    width,
                    height,
                    notes);
                // AddEntry can still throw for an empty or unknown kind, which aborts the whole
                // parse.
                catalog.AddEntry(entry);
            }

            return catalog;
        }

        public string ResolveSafePngPath(string pngFile)
        {
            ValidateSafeFileName(pngFile, 0);
            if (string.IsNullOrEmpty(BaseDirectory))
            {
                throw new InvalidOperationException("SpriteReplacementCatalog has no BaseDirectory.");
            }

            string baseFull = Path.GetFullPath(BaseDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string baseWithSep = baseFull + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(Path.Combine(BaseDirectory, pngFile));
            if (!candidate.StartsWith(baseWithSep, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Unsafe sprite path outside Textures directory: " + pngFile);
            }

            return candidate;
        }

        /// <summary>
        /// Both ids must be non-empty; they are combined by the same MakeFairyGuiKey that indexing
        /// used.
        /// </summary>
        public bool TryGetFairyGui(string packageId, string itemId, out SpriteReplacementEntry entry)
        {
            if (string.IsNullOrEmpty(packageId) || string.IsNullOrEmpty(itemId))
            {
                entry = null;
                return false;
            }

            string key = SpriteReplacementEntry.MakeFairyGuiKey(packageId, itemId);
            return _byFairyGuiKey.TryGetValue(key, out entry);
        }

        public bool TryGetFairyGuiByUrl(string url, out SpriteReplacementEntry entry)
        {
            if (string.IsNullOrEmpty(url))
            {
                entry = null;
                return false;
            }

            // Only surrounding whitespace is removed; otherwise the URL must match a stored
            // FairyGuiUrl, ignoring case.
            return _byFairyGuiUrl.TryGetValue(url.Trim(), out entry);
        }

        public bool TryGetResource(string resourcePath, out SpriteReplacementEntry entry)
        {
            if (string.IsNullOrEmpty(resourcePath))
            {
                entry = null;
                return false;
            }

            // Example: \UI\Icon.PNG becomes /UI/Icon.PNG, then UI/Icon.PNG, then UI/Icon, which
            // matches a row whose resource_path is ui/icon.
            return _byResourcePath.TryGetValue(NormalizeResourcePath(resourcePath), out entry);
        }

        /// <summary>
        /// Checks the signature and that bytes 12 to 15 spell IHDR, then reads the big-endian width
        /// at byte 16 and height at byte 20. A value with the top bit set reads as negative and,
        /// like zero, fails the final positive check.
        /// </summary>
        public static bool TryReadPngDimensions(byte[] bytes, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (bytes == null || bytes.Length < 24)
            {
                return false;
            }

            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (bytes[i] != PngSignature[i])
                {
                    return false;
                }
            }

            if (bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R')
            {
                return false;
            }

            width = ReadBigEndianInt32(bytes, 16);
            height = ReadBigEndianInt32(bytes, 20);
            return width > 0 && height > 0;
        }

        private void AddEntry(SpriteReplacementEntry entry)
        {
            _entries.Add(entry);
            // The kind is compared ignoring case; anything other than fairygui or resource throws,
            // including an empty kind column.
            if (entry.Kind.Equals("fairygui", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(entry.PackageId) || string.IsNullOrEmpty(entry.ItemId))
                {
                    throw new InvalidDataException("FairyGUI sprite entry requires non-empty pkg_id and item_id.");
                }

                // Both FairyGUI maps are filled together, so an entry found by key can also be
                // found by its URL.
                _byFairyGuiKey[entry.FairyGuiKey] = entry;
                _byFairyGuiUrl[entry.FairyGuiUrl] = entry;
            }
            else if (entry.Kind.Equals("resource", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(entry.ResourcePath))
                {
                    throw new InvalidDataException("Resource sprite entry requires non-empty resource_path.");
                }

                _byResourcePath[NormalizeResourcePath(entry.ResourcePath)] = entry;
            }
            else
            {
                throw new InvalidDataException("Unsupported sprite replacement kind: " + entry.Kind);
            }
        }

        private static string NormalizeResourcePath(string path)
        {
            // Backslashes become forward slashes before the trimming, so leading and trailing
            // separators of either kind are removed; one trailing .png in any case is stripped.
            string normalized = path.Replace('\\', '/').Trim().Trim('/');
            if (normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 4);
            }

            return normalized;
        }

        private static void ValidateSafeFileName(string pngFile, int lineNo)
        {
            // Only a bare file name passes: no root, no separator of either kind, no .. anywhere
            // (so a..b.png is rejected too), and a .png ending in any case.
            if (string.IsNullOrEmpty(pngFile) ||
                Path.IsPathRooted(pngFile) ||
                pngFile.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                pngFile.IndexOf('/') >= 0 ||
                pngFile.IndexOf('\\') >= 0 ||
                !pngFile.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Unsafe or non-PNG sprite file name at line " + lineNo + ": " + pngFile);
            }
        }

        private static byte[] ReadHeaderBytes(string path, int count)
        {
            // When the file holds fewer than count bytes, a shorter array is returned, and
            // TryReadPngDimensions rejects it as too short.
            byte[] buffer = new byte[count];
            using (FileStream fs = File.OpenRead(path))
            {
                int read = 0;
                // Stream.Read may return fewer bytes than asked for, so it loops until count bytes
                // arrive or the stream ends.
                while (read < count)
                {
                    int n = fs.Read(buffer, read, count - read);
                    if (n <= 0)
                    {
                        break;
                    }

                    read += n;
                }

                if (read < count)
                {
                    byte[] trimmed = new byte[read];
                    Buffer.BlockCopy(buffer, 0, trimmed, 0, read);
                    return trimmed;
                }
            }

            return buffer;
        }

        private static int ReadBigEndianInt32(byte[] b, int offset)
        {
            // Most significant byte first; for example, bytes 0, 0, 1, 0 give 256.
            return (b[offset] << 24) |
                   (b[offset + 1] << 16) |
                   (b[offset + 2] << 8) |
                   b[offset + 3];
        }
    }
}
