/*
 * Stores an editable table of source-to-target layer rules and applies it to the active Rhino
 * document. LoadMap, SaveMap and ResetMap keep the table as tab-delimited text in
 * ZSessionSettings, falling back to DefaultMap when nothing usable is stored. Organize then runs
 * in a fixed order: top-level objects, the contents of the definitions those moved instances use,
 * the contents of every definition by its own layer's rule, an optional purge of unused
 * definitions, and deletion of empty non-template layers. EnsureLayerPath creates target layers on
 * demand in each stage, and all counts and leftovers go into a single Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;

namespace BrabeVik
{
    /// <summary>
    /// zRevitImport organize engine. A Revit→Rhino export bakes everything into one
    /// default layer, so this re-buckets every object and block definition into the
    /// Revit Projector template's layer tree by rule.
    ///
    /// Matching: a layer's full path first, then its exact name.
    /// </summary>
    public static class ZRevitImportEngine
    {
        /// <summary>Layer path separator.</summary>
        public const string PathSep = "::";
        /// <summary>
        /// Key under which the serialized map text is read and written in ZSessionSettings;
        /// ResetMap blanks this same key.
        /// </summary>
        private const string SettingsKey = "zRevitImport_LayerMap";

        /// <summary>
        /// One rule. Source is compared case-insensitively against a layer's full path and then its
        /// bare name. Entries with a blank Source or Target are dropped by SerializeMap,
        /// DeserializeMap and Organize alike.
        /// </summary>
        public sealed class MapEntry
        {
            public string Source = "";   // Revit layer name or full path
            public string Target = "";   // template-rooted path
            public MapEntry() { }
            public MapEntry(string source, string target) { Source = source; Target = target; }
        }

        /// <summary>Template Projector's eleven real layer roots, in order.</summary>
        public static readonly string[] TemplateRootLayers = new[]
        {
            "00_WORKING","01_DESIGN OPTION","02_CONTEXT","02_SITE","03_EXT","04_INT",
            "05_STRUCTURE","06_LIGHT","07_ENTOURAGE","08_HVAC+MEP","ZZ_JUNK",
        };

        // ---- default Revit-name → template map -------------------------------------

        private static readonly (string src, string tgt)[] DefaultPairs = new[]
        {
            ("CtxBldgMassing",            "02_CONTEXT::CtxBldgMassing"),
            ("CtxGlass-Clear",            "02_CONTEXT::CtxGlass-Clear"),
            ("CtxGlass-Reflective",       "02_CONTEXT::CtxGlass-Reflective"),
            ("CtxMulls",                  "02_CONTEXT::CtxMulls"),
            ("CtxRoof",                   "02_CONTEXT::CtxRoof"),
            ("CtxSlab",                   "02_CONTEXT::CtxSlab"),
            ("CtxWall",                   "02_CONTEXT::CtxWall"),
            ("CtxWall-Brick_Buff",        "02_CONTEXT::CtxWall-Brick_Buff"),
            ("CtxWall-Brick_Red",         "02_CONTEXT::CtxWall-Brick_Red"),
            ("CtxWall-Brick_White",       "02_CONTEXT::CtxWall-Brick_White"),
            ("CtxWall-Concrete",          "02_CONTEXT::CtxWall-Concrete"),
            ("CtxWall-Concrete_White",    "02_CONTEXT::CtxWall-Concrete_White"),
            ("CtxWinFrame",               "02_CONTEXT::CtxWinFrame"),
            ("StBollard",                 "02_SITE::StBollard"),
            ("StCurb",                    "02_SITE::StCurb"),
            ("StGrass",                   "02_SITE::StGrass"),
            ("StGround",                  "02_SITE::StGround"),
            ("Primary Contours",          "02_SITE::StGround"),
            ("Secondary Contours",        "02_SITE::StGround"),
            ("Toposolid",                 "02_SITE::StGround"),
            ("StPath",                    "02_SITE::StPath"),
            ("StParking",                 "02_SITE::StParking"),
            ("StPaver",                   "02_SITE::StPaver"),
            ("StPlanter",                 "02_SITE::StPlanter"),
            ("StRailing",                 "02_SITE::StRailing"),
            ("StRoad",                    "02_SITE::StRoad"),
            ("StRoadmark",                "02_SITE::StRoadmark"),
            ("StSidewalk",                "02_SITE::StSidewalk"),
            ("StWater",                   "02_SITE::StWater"),
            ("StPlanterCurb",             "02_SITE::StPlanterCurb"),
            ("StRamp",                    "02_SITE::StRamp"),
            ("ExtDoor",                   "03_EXT::ExtDoor"),
            ("ExtGlass",                  "03_EXT::ExtGlass"),
            ("ExtMulls",                  "03_EXT::ExtMulls"),
            ("ExtPanel",                  "03_EXT::ExtPanel"),
            ("ExtGlass-Clear",            "03_EXT::ExtGlass-Clear"),
            ("ExtGlass-Reflective",       "03_EXT::ExtGlass-Reflective"),
            ("ExtGSealant",               "03_EXT::ExtGSealant"),
            ("ExtGSpandrel",              "03_EXT::ExtGSpandrel"),
            ("ExtLouver",                 "03_EXT::ExtLouver"),
            ("ExtRail",                   "03_EXT::ExtRail"),
            ("ExtRoof-Green",             "03_EXT::ExtRoof-Green"),
            ("ExtRoof",                   "03_EXT::ExtRoof"),
            ("ExtScreen",                 "03_EXT::ExtScreen"),
            ("ExtSoffit",                 "03_EXT::ExtSoffit"),
            ("ExtStair",                  "03_EXT::ExtStair"),
            ("ExtTrim",                   "03_EXT::ExtTrim"),
            ("ExtWall",                   "03_EXT::ExtWall"),
            ("ExtWall2",                  "03_EXT::ExtWall2"),
            ("ExtWall3",                  "03_EXT::ExtWall3"),
            ("ExtWallBase",               "03_EXT::ExtWallBase"),
            ("ExtWindow",                 "03_EXT::ExtWindow"),
            ("ExtWindowFrame",            "03_EXT::ExtWindowFrame"),
            ("IntBaffles",                "04_INT::IntBaffles"),
            ("IntCeiling",                "04_INT::IntCeiling"),
            ("IntCeiling2",               "04_INT::IntCeiling2"),
            ("IntDoor",                   "04_INT::IntDoor"),
            ("IntDrFrame",                "04_INT::IntDoor::IntDrFrame"),
            ("IntDrGlass",                "04_INT::IntDoor::IntDrGlass"),
            ("IntDrPlate",                "04_INT::IntDoor::IntDrPlate"),
            ("IntDrHandle",               "04_INT::IntDoor::IntDrHandle"),
            ("IntLitFrame",               "04_INT::IntLight::IntLitFrame"),
            ("IntFlooring",               "04_INT::IntFlooring"),
            ("IntFlooring2",              "04_INT::IntFlooring2"),
            ("IntGlass",                  "04_INT::IntGlass"),
            ("IntLight",                  "04_INT::IntLight"),
            ("IntMulls",                  "04_INT::IntMulls"),
            ("IntPanel",                  "04_INT::IntPanel"),
            ("IntPod",                    "04_INT::IntPod"),
            ("IntRailing",                "04_INT::IntRailing"),
            ("IntSlab",                   "04_INT::IntSlab"),
            ("IntSlabEdge",               "04_INT::IntSlabEdge"),
            ("IntStair",                  "04_INT::IntStair"),
            ("IntWall",                   "04_INT::IntWall"),
            ("IntWall2",                  "04_INT::IntWall2"),
            ("IntWall3",                  "04_INT::IntWall3"),
            ("IntWallBase",               "04_INT::IntWallBase"),
            ("IntTrim",                   "04_INT::IntTrim"),
            ("IntCasework",               "04_INT::IntFurniture::IntCasework"),
            ("IntFurniture",              "04_INT::IntFurniture"),
            ("IntEquipment",              "04_INT::IntFurniture::IntEquipment"),
            ("StcBeam",                   "05_STRUCTURE::StcBeam"),
            ("StcColumn",                 "05_STRUCTURE::StcColumn"),
            ("StcFundation",              "05_STRUCTURE::StcFundation"),
            ("StcTruss",                  "05_STRUCTURE::StcTruss"),
            ("Car",                       "07_ENTOURAGE::Car"),
            ("Furniture",                 "07_ENTOURAGE::Furniture"),
            ("People",                    "07_ENTOURAGE::People"),
            ("Vegetation",                "07_ENTOURAGE::Vegetation"),
            ("08_HVAC+MEP",               "08_HVAC+MEP"),
            ("ZZ_JUNK",                   "ZZ_JUNK"),
            ("A-Anno-Nplt",               "ZZ_JUNK::A-Anno-Nplt"),
        };

        public static List<MapEntry> DefaultMap()
        {
            // Builds new MapEntry objects on every call, so callers may edit the returned list
            // without touching DefaultPairs.
            return DefaultPairs.Select(p => new MapEntry(p.src, p.tgt)).ToList();
        }

        // ---- persistence (tab-delimited text, one rule per line) -------------------

        public static string SerializeMap(IEnumerable<MapEntry> map)
        {
            // Writes one "source<TAB>target" line per rule, trimmed, and drops half-empty rules.
            // DeserializeMap reads the same format back.
            return string.Join("\n",
                map.Where(e => !string.IsNullOrWhiteSpace(e.Source) && !string.IsNullOrWhiteSpace(e.Target))
                   .Select(e => e.Source.Trim() + "\t" + e.Target.Trim()));
        }

        /// <summary>
        /// Parses the text written by SerializeMap. Blank lines and lines that do not split into
        /// exactly two tab-separated fields are skipped, as are lines where either field is empty
        /// after trimming.
        /// </summary>
        public static List<MapEntry> DeserializeMap(string text)
        {
            var entries = new List<MapEntry>();
            // Splitting only on '\n' still handles "\r\n" input, because the Trim on each field
            // removes a trailing '\r'.
            foreach (var line in text.Split('\n'))
            {
                var parts = line.Split('\t');
                if (parts.Length == 2)
                {
                    var s = parts[0].Trim(); var t = parts[1].Trim();
                    if (s.Length > 0 && t.Length > 0) entries.Add(new MapEntry(s, t));
                }
            }
            return entries;
        }

        public static List<MapEntry> LoadMap()
        {
            // An empty default makes a missing key look the same as a key blanked by ResetMap.
            var st = ZSessionSettings.Instance.GetString(SettingsKey, "");
            if (string.IsNullOrWhiteSpace(st)) return DefaultMap();   // first run: seed defaults
            var map = DeserializeMap(st);
            // Stored text that parses to zero rules, for example a single line with no tab, also
            // falls back to the defaults instead of producing an empty map.
            return map.Count > 0 ? map : DefaultMap();
        }

        public static void SaveMap(IEnumerable<MapEntry> map)
        {
            // Blank rules are dropped during serialization. Saving a map that has only blank rows
            // stores "", which LoadMap treats as a reset.
            ZSessionSettings.Instance.SetString(SettingsKey, SerializeMap(map));
        }

        public static void ResetMap()
        {
            // Writing an empty string, not a map, is what makes the next LoadMap return
            // DefaultMap.
            ZSessionSettings.Instance.SetString(SettingsKey, "");
        }

        // ---- template ---------------------------------------------------------------

        /// <summary>Template root layers absent from the CURRENT document. Empty means
        /// every template root is present.</summary>
        public static List<string> FindMissingTemplateLayers(RhinoDoc doc)
        {
            // Collects only root layers, those with no parent, and compares names
            // case-insensitively, so a root named "03_ext" satisfies "03_EXT". A template name
            // that exists only as a child layer still counts as missing.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lay in doc.Layers)
                if (!lay.IsDeleted && lay.ParentLayerId == Guid.Empty)
                    have.Add(lay.Name);
            // The returned list keeps the order of TemplateRootLayers.
            return TemplateRootLayers.Where(n => !have.Contains(n)).ToList();
        }

        // ---- result -----------------------------------------------------------------

        public sealed class Result
        {
            /// <summary>
            /// Number of source layers that had a rule pointing somewhere other than their current
            /// path, whether or not their target layer could be made.
            /// </summary>
            public int LayersMatched;
            public int ObjectsMoved;
            public int BlockDefsRetargeted;
            /// <summary>
            /// Filled by both block passes, so one object inside a definition can be counted once
            /// by pass 2 and again by pass 3.
            /// </summary>
            public int BlockObjectsMoved;
            public int LayersCreated;
            public int BlockDefsPurged;
            public int EmptyLayersDeleted;
            /// <summary>
            /// Definition name mapped to every distinct target requested by its moved instances, in
            /// first-seen order. Only names with two or more targets are copied in.
            /// </summary>
            public readonly Dictionary<string, List<string>> ConflictingBlocks =
                new Dictionary<string, List<string>>();
            /// <summary>
            /// Full path and object count of each live layer holding top-level objects that no rule
            /// matched.
            /// </summary>
            public readonly List<(string fullPath, int count)> UnmappedLayers =
                new List<(string, int)>();

            /// <summary>
            /// Example: 120 top-level plus 30 block objects over 8 layers, with 2 conflicts, reads
            /// "150 objects moved across 8 layers, 2 block conflicts".
            /// </summary>
            public string ShortSummary =>
                $"{ObjectsMoved + BlockObjectsMoved} objects moved across {LayersMatched} layers" +
                (ConflictingBlocks.Count > 0 ? $", {ConflictingBlocks.Count} block conflicts" : "") +
                (UnmappedLayers.Count > 0 ? $", {UnmappedLayers.Count} unmapped" : "");

            /// <summary>
            /// Multi-line text for display. Optional sections appear only when they have content,
            /// and unmapped layers are listed with the largest object count first.
            /// </summary>
            public string FullReport()
            {
                var sb = new StringBuilder();
                sb.AppendLine("zRevitImport — organize complete.");
                sb.AppendLine($"  Layers matched      : {LayersMatched}");
                sb.AppendLine($"  Objects moved       : {ObjectsMoved}");
                sb.AppendLine($"  Block definitions   : {BlockDefsRetargeted} retargeted ({BlockObjectsMoved} objects inside)");
                sb.AppendLine($"  Target layers made  : {LayersCreated}");
                if (BlockDefsPurged > 0)
                    sb.AppendLine($"  Block defs purged   : {BlockDefsPurged}");
                sb.AppendLine($"  Empty layers deleted: {EmptyLayersDeleted}");
                if (ConflictingBlocks.Count > 0)
                {
                    sb.AppendLine($"  {ConflictingBlocks.Count} block definition(s) were requested by more than one target layer.");
                    sb.AppendLine("  The LAST target listed is the one applied to that definition's contents:");
                    foreach (var kv in ConflictingBlocks)
                        sb.AppendLine($"    {kv.Key}: {string.Join(" -> ", kv.Value)}");
                }
                if (UnmappedLayers.Count > 0)
                {
                    sb.AppendLine($"  {UnmappedLayers.Count} layer(s) hold objects but have no mapping (left untouched):");
                    foreach (var u in UnmappedLayers.OrderByDescending(x => x.count))
                        sb.AppendLine($"    {u.fullPath}  ({u.count} object{(u.count == 1 ? "" : "s")})");
                }
                // TrimEnd removes the newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }

        // ---- engine -----------------------------------------------------------------

        /// <summary>
        /// Names of every live block definition in the document. Take this before
        /// Organize() and pass it as the protected set so that definitions which
        /// already existed are never purged.
        /// </summary>
        public static HashSet<string> SnapshotBlockDefNames(RhinoDoc doc)
        {
            // Case-insensitive, to match how Organize looks up definition names. Deleted and null
            // table slots are skipped.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in doc.InstanceDefinitions)
                if (def != null && !def.IsDeleted) names.Add(def.Name);
            return names;
        }

        /// <summary>
        /// Apply a name map to the current document. Top-level objects are moved first;
        /// the definitions of moved block instances then get their contents re-layered
        /// to the instance's target, and finally every definition's contents are
        /// re-layered by their own layer's mapping.
        ///
        /// Definitions named in <paramref name="protectedBlockDefs"/> are never purged;
        /// if it is null, every unused definition is a purge candidate.
        /// </summary>
        public static Result Organize(RhinoDoc doc, IReadOnlyList<MapEntry> map,
            bool purgeBlockDefs, HashSet<string> protectedBlockDefs, Action<double, string> progress = null)
        {
            // A single Result is passed by ref into EnsureLayerPath from every pass, so
            // LayersCreated covers layers made at any stage.
            var result = new Result();

            // ---- rule lookup: full path first, then layer name ---------------------
            var exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are trimmed and case-insensitive. If two rules share a source, the later one in
            // the list replaces the earlier one.
            foreach (var e in map)
                if (!string.IsNullOrWhiteSpace(e.Source) && !string.IsNullOrWhiteSpace(e.Target))
                    exact[e.Source.Trim()] = e.Target.Trim();

            // ---- bucket ------------------------------------------------------------
            var byIndex = new Dictionary<int, List<RhinoObject>>();
            // Groups live objects by their current layer index, so each source layer needs only
            // one rule lookup and one target resolution.
            foreach (var o in doc.Objects)
            {
                if (o.IsDeleted) continue;
                if (!byIndex.TryGetValue(o.Attributes.LayerIndex, out var list))
                    byIndex[o.Attributes.LayerIndex] = list = new List<RhinoObject>();
                list.Add(o);
            }

            var toMove = new List<(int index, string target, List<RhinoObject> objects)>();
            foreach (var kv in byIndex)
            {
                // Objects whose layer index no longer resolves to a live layer are left alone and
                // are not reported as unmapped.
                var src = doc.Layers.FindIndex(kv.Key);
                if (src == null || src.IsDeleted) continue;

                string target = null;
                // A full-path rule wins over a name rule. Example: with rules "Walls::Ext" and
                // "Ext", a layer at "Walls::Ext" uses the first, while "Other::Ext" falls through
                // to the name rule.
                if (exact.TryGetValue(src.FullPath, out var byPath)) target = byPath;
                else if (exact.TryGetValue(src.Name, out var byName)) target = byName;

                if (target == null) { result.UnmappedLayers.Add((src.FullPath, kv.Value.Count)); continue; }
                // A rule whose target equals the layer's own path, such as "ZZ_JUNK" to "ZZ_JUNK",
                // is a no-op. It is neither moved nor counted in LayersMatched.
                if (string.Equals(src.FullPath, target, StringComparison.OrdinalIgnoreCase)) continue;

                toMove.Add((kv.Key, target, kv.Value));
            }
            result.LayersMatched = toMove.Count;

            // ---- pass 1: top-level objects; record which definitions they use ------
            var defTargets = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            for (int n = 0; n < toMove.Count; n++)
            {
                var (_, target, objects) = toMove[n];
                // If the target path cannot be resolved or created, the whole bucket stays where
                // it is and no definitions are recorded for it.
                var layIndex = EnsureLayerPath(doc, target, ref result);
                if (layIndex < 0) continue;

                foreach (var o in objects)
                {
                    // The attributes are copied, given the new layer index, and written back, so
                    // every other attribute is kept. Only successful writes are counted.
                    var att = o.Attributes.Duplicate();
                    att.LayerIndex = layIndex;
                    if (doc.Objects.ModifyAttributes(o, att, true)) result.ObjectsMoved++;

                    // Remembers the target of each moved block instance by definition name. A
                    // target is added once per definition, compared case-insensitively, and keeps
                    // the order in which layers were processed.
                    if (o is InstanceObject io && io.InstanceDefinition?.Name is string dn && dn.Length > 0)
                    {
                        if (!defTargets.TryGetValue(dn, out var tlist))
                            defTargets[dn] = tlist = new List<string>();
                        if (!tlist.Contains(target, StringComparer.OrdinalIgnoreCase)) tlist.Add(target);
                    }
                }

                // Pass 1 fills progress 0 to 0.7 in equal steps, for example 0.233, 0.467 and 0.7
                // for three layers. When nothing is to be moved, the loop and its division never
                // run.
                if (progress != null) progress(0.7 * (n + 1) / toMove.Count, "Organizing layers");
            }

            // Only definitions pulled toward two or more different targets are reported as
            // conflicts.
            foreach (var kv in defTargets)
                if (kv.Value.Count > 1) result.ConflictingBlocks[kv.Key] = kv.Value;

            // ---- pass 2: block definition contents, BFS through nesting ------------
            int processedDefs = 0;
            foreach (var kv in defTargets)
            {
                // The last recorded target wins. Example: instances of "Chair" moved to
                // "04_INT::IntFurniture" and then to "07_ENTOURAGE::Furniture" put Chair's
                // contents on the second layer, which is the ordering FullReport describes.
                var layIndex = EnsureLayerPath(doc, kv.Value[kv.Value.Count - 1], ref result);
                // Counted before the failure check, so progress still advances for a definition
                // whose layer could not be made.
                processedDefs++;
                if (layIndex < 0) continue;

                // A stack-driven walk from one root definition. The per-root seen set stops cycles
                // and repeat visits. A nested definition reached from several roots is re-layered
                // by each of them, and the root processed last decides its layer; it also adds to
                // BlockDefsRetargeted each time.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var stack = new Stack<string>();
                stack.Push(kv.Key);

                while (stack.Count > 0)
                {
                    var defName = stack.Pop();
                    if (!seen.Add(defName)) continue;
                    // A name that no longer resolves to a definition is skipped without counting.
                    var def = doc.InstanceDefinitions.Find(defName);
                    if (def == null) continue;
                    result.BlockDefsRetargeted++;

                    // All contents go to the instance's target, whatever layer they were on.
                    // Nested instances then push their own definitions, so nested geometry follows
                    // the same target.
                    foreach (var o in def.GetObjects())
                    {
                        if (o == null || o.IsDeleted) continue;
                        var att = o.Attributes.Duplicate();
                        att.LayerIndex = layIndex;
                        if (doc.Objects.ModifyAttributes(o, att, true)) result.BlockObjectsMoved++;

                        if (o is InstanceObject io && io.InstanceDefinition?.Name is string nested &&
                            nested.Length > 0 && !seen.Contains(nested))
                            stack.Push(nested);
                    }
                }

                // Pass 2 fills progress 0.7 to 0.9. Math.Max keeps the divisor at least 1.
                if (progress != null) progress(0.7 + 0.2 * processedDefs / Math.Max(1, defTargets.Count), "Re-layering blocks");
            }

            // ---- pass 3: every definition's contents by their own layer's rule -----
            var layerCache = new Dictionary<int, int>();
            // Walks every live definition, not only those reached in pass 2, and iterates over a
            // copied array of the table.
            foreach (var def in doc.InstanceDefinitions.ToArray())
            {
                if (def == null || def.IsDeleted) continue;
                foreach (var o in def.GetObjects())
                {
                    if (o == null || o.IsDeleted) continue;
                    var srcIndex = o.Attributes.LayerIndex;
                    if (!layerCache.TryGetValue(srcIndex, out var mapped))
                    {
                        // -1 covers a missing or deleted layer, a layer with no rule, a rule that
                        // already matches the layer's path, and a failed layer creation. Objects
                        // on any of these stay put.
                        mapped = -1;
                        var src = doc.Layers.FindIndex(srcIndex);
                        if (src != null && !src.IsDeleted)
                        {
                            string target = null;
                            if (exact.TryGetValue(src.FullPath, out var byPath)) target = byPath;
                            else if (exact.TryGetValue(src.Name, out var byName)) target = byName;

                            // The same full-path-then-name lookup as the bucket step. Because it
                            // runs after pass 2, it sees the layers pass 2 assigned. Example:
                            // contents moved to "07_ENTOURAGE::Furniture" match the name rule
                            // "Furniture", whose target equals that path, so they stay.
                            if (target != null && !string.Equals(src.FullPath, target, StringComparison.OrdinalIgnoreCase))
                                mapped = EnsureLayerPath(doc, target, ref result);
                        }
                        layerCache[srcIndex] = mapped;
                    }
                    if (mapped < 0) continue;

                    var att = o.Attributes.Duplicate();
                    att.LayerIndex = mapped;
                    if (doc.Objects.ModifyAttributes(o, att, true)) result.BlockObjectsMoved++;
                }
            }

            // ---- purge -------------------------------------------------------------
            // Protected definitions stay put, even unused.
            if (purgeBlockDefs)
            {
                // Repeats full sweeps until one deletes nothing, because removing a definition can
                // leave the definitions nested only inside it unused for the next sweep.
                bool again = true;
                while (again)
                {
                    again = false;
                    foreach (var def in doc.InstanceDefinitions.ToArray())
                    {
                        if (def == null || def.IsDeleted) continue;
                        // Names in the protected set are never purged. With a null set, any
                        // definition InUse(1) reports as unused is a candidate.
                        if (protectedBlockDefs != null && protectedBlockDefs.Contains(def.Name)) continue;
                        if (def.InUse(1)) continue;
                        if (doc.InstanceDefinitions.Delete(def.Index, true, true))
                        {
                            result.BlockDefsPurged++;
                            again = true;
                        }
                    }
                }
            }

            // ---- delete layers left with nothing at all on them --------------------
            if (progress != null) progress(0.95, "Cleaning up");
            // Only layers outside the template roots are candidates. They are sorted deepest
            // first, so a child is removed before its parent is checked, and an emptied parent can
            // then go in the same run. Example: "Layer 01::Sub" at depth 2 is handled before
            // "Layer 01" at depth 1.
            var deletable = doc.Layers.Where(l =>
                    l != null && !l.IsDeleted && !IsTemplateLayer(l))
                ?.OrderByDescending(l => l.FullPath.Split(new[] { PathSep }, StringSplitOptions.None).Length)
                .ToList();
            foreach (var layer in deletable ?? new List<Layer>())
            {
                // Re-checked because the list was taken before any deletions in this loop.
                if (layer.IsDeleted) continue;
                var objs = doc.Objects.FindByLayer(layer);
                // A layer is deleted only when it has neither objects nor live child layers, so
                // intermediate layers that still hold a branch are kept.
                bool hasChildren = doc.Layers.Any(c => c != null && !c.IsDeleted && c.ParentLayerId == layer.Id);
                if ((objs == null || objs.Length == 0) && !hasChildren)
                    if (doc.Layers.Delete(layer.Index, true)) result.EmptyLayersDeleted++;
            }

            if (progress != null) progress(1.0, "Done");
            return result;
        }

        /// <summary>
        /// Judged by the first path segment, case-insensitively. "03_EXT::ExtWall" yields "03_EXT"
        /// and counts as template, while "Default" does not. Template layers are therefore kept
        /// even when empty.
        /// </summary>
        private static bool IsTemplateLayer(Layer layer)
        {
            var top = layer.FullPath.Split(new[] { PathSep }, StringSplitOptions.None)[0];
            return TemplateRootLayers.Contains(top, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Index of "A::B::C", creating any missing levels. -1 on an empty path
        /// or a Rhino add failure, which is the CALLER's problem to report.</summary>
        private static int EnsureLayerPath(RhinoDoc doc, string fullPath, ref Result result)
        {
            // Segments are split on "::", trimmed, and empty ones dropped, so "04_INT:: ::IntDoor"
            // resolves like "04_INT::IntDoor", and a blank path returns -1.
            var bits = fullPath.Split(new[] { PathSep }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (bits.Length == 0) return -1;

            var parentId = Guid.Empty;
            int lastIndex = -1;
            // Walks down from the root, reusing a live child with the same name (compared
            // case-insensitively) under the current parent, and creating only the levels that are
            // missing. Example: with "04_INT" present, "04_INT::IntDoor::IntDrFrame" reuses
            // 04_INT, creates IntDoor and then IntDrFrame, and adds 2 to LayersCreated.
            foreach (var segment in bits)
            {
                var existing = doc.Layers.FirstOrDefault(l =>
                    l != null && !l.IsDeleted && l.ParentLayerId == parentId &&
                    string.Equals(l.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (existing != null) { lastIndex = existing.Index; parentId = existing.Id; continue; }

                var lay = new Layer { Name = segment, ParentLayerId = parentId };
                lastIndex = doc.Layers.Add(lay);
                // On an add failure, levels already created in this call stay in the document and
                // remain counted in LayersCreated.
                if (lastIndex < 0) return -1;
                result.LayersCreated++;
                // The new layer's Id is read back from the table so that the next segment is
                // parented under the stored layer.
                parentId = doc.Layers[lastIndex].Id;
            }
            // Index of the deepest segment, which is the layer objects should be assigned to.
            return lastIndex;
        }
    }
}
