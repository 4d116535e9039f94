using Eto.Drawing;
using Rhino;
using Rhino.FileIO;
using System.Text.Json;

namespace BrabeVik;

/// <summary>
/// 3D/2D Model Library Manager engine: a manifest-backed catalogue of reusable .3dm
/// blocks (manifest.json, with unknown per-asset fields kept on round-trip).
/// </summary>
public static class ZAssetLibraryEngine
{
    private const string ManifestFileName = "manifest.json";

    // Shared serializer settings for all JSON reads/writes in this file.
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Seeded category folders on first use of an empty library root.
    public static readonly string[] DefaultCategories = { "3D", "2D" };

    // In-memory thumbnail cache: path -> (last-write time, bitmap).
    private static readonly Dictionary<string, (DateTime stamp, Bitmap bmp)> ThumbnailCache = new();


    // ------------------------------------------------------------------
    // Root folder + first-run category seeding
    // ------------------------------------------------------------------

    public static string BuiltInRootFolder =>
        Path.Combine(Path.GetDirectoryName(typeof(ZAssetLibraryEngine).Assembly.Location) ?? "", "EmbeddedAssets");

    // The library's only folder is the plugin's built-in embedded asset folder.
    public static string RootFolder => BuiltInRootFolder;

    /// <summary>
    /// rootFolder must be a non-empty, valid path, or GetFullPath throws. Trimming a trailing
    /// separator lets "X" and "X\" compare equal.
    /// </summary>
    public static bool IsBuiltInRootFolder(string rootFolder) =>
        string.Equals(Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(BuiltInRootFolder).TrimEnd(Path.DirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On first use of an empty library root, create the default category folders (3D, 2D).
    /// Best-effort and no-op when the root is non-empty.
    /// </summary>
    public static void EnsureDefaultCategoriesIfEmpty(string rootFolder)
    {
        // The built-in library ships with its own contents; never stamp empty
        // category folders into the plugin's read-only program folder.
        if (IsBuiltInRootFolder(rootFolder)) return;
        try
        {
            // Only subfolders count as content. A root holding just manifest.json is still seeded.
            if (Directory.Exists(rootFolder) && Directory.EnumerateDirectories(rootFolder).Any()) return;
            foreach (var c in DefaultCategories)
                Directory.CreateDirectory(Path.Combine(rootFolder, c));
        }
        catch { /* best-effort */ }
    }

    // ------------------------------------------------------------------
    // Manifest load / save
    // ------------------------------------------------------------------

    public static AssetManifest LoadManifest(string rootFolder)
    {
        var path = Path.Combine(rootFolder, ManifestFileName);
        if (!File.Exists(path)) return new AssetManifest();
        try
        {
            var json = File.ReadAllText(path);
            // Unreadable or malformed JSON falls to the catch and yields an empty manifest.
            var manifest = JsonSerializer.Deserialize<AssetManifest>(json, JsonOptions); // preserves per-asset Extra fields via JsonExtensionData
            // A JSON literal null deserializes to null, which becomes an empty manifest.
            return manifest ?? new AssetManifest();
        }
        catch { return new AssetManifest(); }
    }

    private static void SaveManifest(string rootFolder, AssetManifest manifest)
    {
        // Creates the root if needed, so saving works before any folder exists.
        Directory.CreateDirectory(rootFolder);
        var path = Path.Combine(rootFolder, ManifestFileName);
        var json = JsonSerializer.Serialize(manifest, JsonOptions);
        File.WriteAllText(path, json);
    }

    // ------------------------------------------------------------------
    // Rescan — non-destructive manifest reconciliation with the file tree
    // ------------------------------------------------------------------

    public readonly struct RescanResult
    {
        public int AddedCount { get; init; }
        public int MissingCount { get; init; }
        public bool Skipped { get; init; }   // true when the root is the read-only built-in library
    }

    /// <summary>
    /// Adds catalogue entries for .3dm files on disk that the manifest doesn't
    /// know about (using their folder as Category), never changes existing
    /// entries' Category/Extra, and recomputes in-memory IsMissing for entries
    /// whose file is gone (never removes catalogue entries).
    /// </summary>
    public static AssetManifest RescanAndMerge(string rootFolder, out RescanResult result)
    {
        if (IsBuiltInRootFolder(rootFolder))
        {
            result = new RescanResult { Skipped = true };
            // IsMissing is not recomputed on this path, so every returned entry reports false.
            return LoadManifest(rootFolder); // no writes to the read-only built-in library
        }

        var manifest = LoadManifest(rootFolder);
        // Paths compare case-insensitively. Two manifest entries whose paths differ only in case
        // make ToDictionary throw.
        var byPath = manifest.Assets.ToDictionary(a => a.RelativePath, StringComparer.OrdinalIgnoreCase);
        int added = 0;

        if (Directory.Exists(rootFolder))
        {
            foreach (var file in Directory.EnumerateFiles(rootFolder, "*.3dm", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(rootFolder, file);
                // Matching ignores case, so a file renamed only in case keeps its old entry.
                if (byPath.ContainsKey(rel)) continue; // existing entry — never overwritten

                var entry = new AssetEntry
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    RelativePath = rel,
                    Category = Path.GetDirectoryName(rel) ?? ""
                };
                manifest.Assets.Add(entry);
                byPath[rel] = entry;
                added++;
            }
        }

        int missing = 0;
        foreach (var a in manifest.Assets)
        {
            // This runs over every entry, including ones just added, so all IsMissing flags
            // reflect the current disk.
            a.IsMissing = !File.Exists(Path.Combine(rootFolder, a.RelativePath));
            if (a.IsMissing) missing++;
        }

        // Saves even when nothing was added. IsMissing is JsonIgnore, so only catalogue fields and
        // Extra are written. SaveManifest has no catch, so I/O errors reach the caller.
        SaveManifest(rootFolder, manifest);
        result = new RescanResult { AddedCount = added, MissingCount = missing };
        return manifest;
    }

    // ------------------------------------------------------------------
    // Thumbnails — read-only, never edits the source asset file
    // ------------------------------------------------------------------

    /// <summary>
    /// Lazily loads an asset .3dm's PreviewImage as an Eto bitmap, cached until the
    /// file's last-write time changes. Returns null when the file lacks preview
    /// data or can't be read.
    /// </summary>
    public static Bitmap? GetThumbnail(string assetFilePath)
    {
        DateTime stamp;
        // For a file that does not exist, GetLastWriteTimeUtc returns a fixed placeholder time
        // rather than throwing. The later read then fails and null is cached under that stamp.
        try { stamp = File.GetLastWriteTimeUtc(assetFilePath); }
        catch { return null; }

        if (ThumbnailCache.TryGetValue(assetFilePath, out var cached) && cached.stamp == stamp)
            return cached.bmp;

        Bitmap? bmp;
        try
        {
            using var file = File3dm.Read(assetFilePath);
            using var sysBmp = file?.GetPreviewImage();
            if (sysBmp == null) { bmp = null; }
            else
            {
                // Encode to PNG so the Eto bitmap doesn't depend on the GDI bitmap's lifetime.
                using var ms = new System.IO.MemoryStream();
                sysBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                // Rewind so the Bitmap decodes the PNG from its first byte.
                ms.Position = 0;
                bmp = new Bitmap(ms);
            }
        }
        catch { bmp = null; }

        // A null result is cached too, so a file without a preview is not reread until its write
        // time changes.
        ThumbnailCache[assetFilePath] = (stamp, bmp!);
        return bmp;
    }

    /// <summary>Whether a thumbnail for this file is already cached (no disk read).</summary>
    public static bool IsThumbnailCached(string assetFilePath)
    {
        try
        {
            var stamp = File.GetLastWriteTimeUtc(assetFilePath);
            return ThumbnailCache.TryGetValue(assetFilePath, out var cached) && cached.stamp == stamp;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // Insert — a named instance definition placed in the model
    // ------------------------------------------------------------------

    public readonly struct InsertResult
    {
        public bool Success { get; init; }
        public string? Message { get; init; }
    }

    /// <summary>
    /// Places a placeable copy of the asset's geometry as a named instance
    /// definition ("block") in <paramref name="targetDoc"/>, scaled from the
    /// asset file's units to the target document's units (RhinoMath.UnitScale).
    /// Reads the asset file read-only — the asset file is never modified or
    /// lock-held past this call.
    /// </summary>
    public static InsertResult InsertAsset(RhinoDoc targetDoc, AssetEntry entry, string rootFolder, Rhino.Geometry.Point3d basePoint)
    {
        var fullPath = Path.Combine(rootFolder, entry.RelativePath);
        if (!File.Exists(fullPath))
            return new InsertResult { Success = false, Message = $"Asset file not found: {entry.RelativePath}" };

        // The asset is read even when an existing definition is reused, because its unit system
        // drives the scale below.
        using var assetDoc = File3dm.Read(fullPath);
        if (assetDoc == null)
            return new InsertResult { Success = false, Message = $"Could not read: {entry.RelativePath}" };

        // Reuse an existing same-named definition when one is already in use
        // (e.g. re-inserting the same asset twice) rather than adding a duplicate def.
        var def = targetDoc.InstanceDefinitions.Find(entry.Name);
        // A new definition is built when none exists, it is deleted, or it fails InUse(1). Only a
        // live definition passing InUse(1) is reused as is, without rereading its geometry from
        // the asset.
        if (def == null || def.IsDeleted || !def.InUse(1))
        {
            var geometry = new List<Rhino.Geometry.GeometryBase>();
            var attrs = new List<Rhino.DocObjects.ObjectAttributes>();
            foreach (var obj in assetDoc.Objects)
            {
                if (obj?.Geometry is null) continue;
                geometry.Add(obj.Geometry);
                // Attributes are kept index-aligned with geometry, so both lists must be added to
                // together.
                attrs.Add(obj.Attributes);
            }
            if (geometry.Count == 0)
                return new InsertResult { Success = false, Message = $"Asset has no geometry: {entry.RelativePath}" };

            // A same-named definition that is still there (unused) gets a unique name
            // so the new definition doesn't collide with it.
            var defName = entry.Name;
            // Reached with a live same-named definition only when it failed the InUse check. That
            // definition is left untouched, and the new one is named, for example, "Chair (2)".
            var existing = targetDoc.InstanceDefinitions.Find(defName);
            if (existing != null && !existing.IsDeleted)
                defName = MakeUniqueDefName(targetDoc, entry.Name);

            int idx = targetDoc.InstanceDefinitions.Add(
                defName,
                $"zAssetLibrary: {entry.RelativePath}",
                Rhino.Geometry.Point3d.Origin,
                geometry,
                attrs);
            if (idx < 0)
                return new InsertResult { Success = false, Message = $"Failed to create block definition for: {entry.Name}" };
            def = targetDoc.InstanceDefinitions[idx];
        }

        double scale = RhinoMath.UnitScale(assetDoc.Settings.ModelUnitSystem, targetDoc.ModelUnitSystem);
        // Transform products apply right to left, so geometry is first scaled about the origin and
        // then moved to basePoint. Reversing the order would also scale the offset. For an asset
        // in millimetres placed in a metre model, scale is 0.001, and asset point (1000,0,0) lands
        // at basePoint + (1,0,0).
        var xform = Rhino.Geometry.Transform.Translation(basePoint - Rhino.Geometry.Point3d.Origin)
                  * Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, scale);
        var instId = targetDoc.Objects.AddInstanceObject(def!.Index, xform);
        // On failure, a definition created above stays in the document.
        if (instId == Guid.Empty)
            return new InsertResult { Success = false, Message = $"Failed to place instance of: {entry.Name}" };

        targetDoc.Views.Redraw();
        return new InsertResult { Success = true, Message = $"Inserted '{entry.Name}'." };
    }

    /// <summary>Appends " (2)", " (3)", ... until the block table name is free.</summary>
    private static string MakeUniqueDefName(RhinoDoc doc, string baseName)
    {
        var name = baseName;
        var n = 2;
        while (true)
        {
            // Deleted definitions count as free names. "Chair" is returned unchanged when it is
            // free; otherwise "Chair (2)", then "Chair (3)", are tried.
            var existing = doc.InstanceDefinitions.Find(name);
            if (existing == null || existing.IsDeleted) return name;
            name = $"{baseName} ({n})";
            n++;
        }
    }

    // ------------------------------------------------------------------
    // Category tree — union of manifest Category and actual folders on disk
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds a nestable category tree rooted at an "All Assets" virtual node,
    /// unioning each asset's Category with every subfolder actually present on
    /// disk under rootFolder (so empty folders still show).
    /// </summary>
    public static CategoryNode BuildCategoryTree(IEnumerable<AssetEntry> assets, string rootFolder)
    {
        // Sorting means a parent such as "2D" is visited before "2D/Doors", and children are added
        // in sorted order. Case-insensitive comparison merges "3d" with "3D", and the first casing
        // seen is kept.
        var pathSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in assets.Select(a => a.Category))
            if (!string.IsNullOrEmpty(c)) pathSet.Add(c);

        try
        {
            if (Directory.Exists(rootFolder))
                foreach (var dir in Directory.EnumerateDirectories(rootFolder, "*", SearchOption.AllDirectories))
                    pathSet.Add(Path.GetRelativePath(rootFolder, dir));
        }
        catch { /* best-effort */ }

        var root = new CategoryNode { Name = "All Assets", FullPath = "" };
        foreach (var path in pathSet)
        {
            // Empty segments, such as those from a trailing separator, are dropped. A category
            // made only of separators adds no node.
            var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            var node = root;
            var acc = "";
            foreach (var part in parts)
            {
                acc = acc.Length == 0 ? part : Path.Combine(acc, part);
                var child = node.Children.FirstOrDefault(c => c.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (child == null)
                {
                    child = new CategoryNode { Name = part, FullPath = acc };
                    node.Children.Add(child);
                }
                node = child;
            }
        }
        return root;
    }
}

/// <summary>One node in the library's category tree.</summary>
public class CategoryNode
{
    public string Name { get; set; } = ""; // display name (folder leaf)
    public string FullPath { get; set; } = ""; // path relative to the library root ("" for the root node)
    public List<CategoryNode> Children { get; } = new();
}

public class AssetEntry
{
    public string Name { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// Unrecognised per-asset JSON properties land here and are written back unchanged on save.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, object>? Extra { get; set; }

    // In-memory only — recomputed on Rescan, never written to the manifest.
    [System.Text.Json.Serialization.JsonIgnore] public bool IsMissing { get; set; }
}

public class AssetManifest
{
    /// <summary>
    /// Applies when the manifest omits the field.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public List<AssetEntry> Assets { get; set; } = new();
}
