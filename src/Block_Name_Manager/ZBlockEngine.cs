using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Block Manager engine: scans the document's block definitions into rows and carries out
/// the manager's actions (rename, layer, scale, base point, purge, duplicates, colour,
/// visibility). The setup wizard's choices (guided, excluded blocks, scan scope) are kept per
/// document in its string table. Only top-level instances count as a block's own instances.
/// </summary>
public static class ZBlockEngine {
  /// <summary>
  /// (skip)
  /// </summary>
  public enum ScanScope { All }

  public class ScanResult {
    public List<ZBlockRow> Rows = new();
    // Definitions placed directly inside each scanned definition, in member order.
    internal Dictionary<int, List<int>> Children = new();
  }

  /// <summary>
  /// One scaled block. MinScale and MaxScale hold per-axis ranges over its scaled instances only,
  /// while TotalInstances counts all of its top-level instances.
  /// </summary>
  public class ScaledBlock {
    public int IdefIndex;
    public string Name = "";
    public List<Guid> ScaledInstances = new();
    public int TotalInstances;
    public double[] MinScale = new double[3];
    public double[] MaxScale = new double[3];
  }

  public class HeavyBlock {
    public string Name = "";
    public Guid Id;
    public int Instances;
  }

  const string Section = "BrabeVik.zBlockManager";

  static IEnumerable<InstanceDefinition> LiveDefs(RhinoDoc doc) =>
    doc.InstanceDefinitions.Where(d => d != null && !d.IsDeleted);

  /// <summary>
  /// Returns null for an index out of range or a deleted definition; callers use the null to skip
  /// stale indices.
  /// </summary>
  static InstanceDefinition Def(RhinoDoc doc, int idefIndex) {
    if (idefIndex < 0 || idefIndex >= doc.InstanceDefinitions.Count) return null;
    var d = doc.InstanceDefinitions[idefIndex];
    return d == null || d.IsDeleted ? null : d;
  }

  /// <summary>
  /// GetReferences(0) returns only the instances placed directly in the model, not those inside
  /// other definitions. An unknown index gives an empty list.
  /// </summary>
  static List<InstanceObject> TopLevel(RhinoDoc doc, int idefIndex) =>
    Def(doc, idefIndex)?.GetReferences(0).ToList() ?? new List<InstanceObject>();

  // Top-level instances per definition index, in one pass over the document.
  static Dictionary<int, List<InstanceObject>> InstancesByDef(RhinoDoc doc) {
    // doc.Objects holds model objects, not definition members, so every list here is top-level.
    // Instances without a definition are dropped.
    var map = new Dictionary<int, List<InstanceObject>>();
    foreach (var io in doc.Objects.OfType<InstanceObject>()) {
      var d = io.InstanceDefinition;
      if (d == null) continue;
      if (!map.TryGetValue(d.Index, out var list)) map[d.Index] = list = new List<InstanceObject>();
      list.Add(io);
    }
    return map;
  }

  // Definitions referenced by a definition's members, in member order.
  static List<int> NestedIn(InstanceDefinition d) =>
    d.GetObjects().OfType<InstanceObject>().Select(m => m.InstanceDefinition?.Index ?? -1)
      .Where(i => i >= 0).Distinct().ToList();

  // ----------------------------------------------------------------- scan

  public static ScanResult Scan(RhinoDoc doc) {
    var result = new ScanResult();
    if (doc == null) return result;
    var excluded = GetExcludedBlocks(doc);
    var defs = LiveDefs(doc).Where(d => !excluded.Contains(d.Id)).ToList();
    var scanned = defs.Select(d => d.Index).ToHashSet();
    var instances = InstancesByDef(doc);
    var nestedCount = new Dictionary<int, int>();
    var parent = new Dictionary<int, int>();
    // All live definitions are walked, excluded ones too, so nesting inside an excluded block
    // still counts as use. Only a scanned definition can be a parent, and the first one in
    // document order wins.
    foreach (var d in LiveDefs(doc))
      foreach (var m in d.GetObjects().OfType<InstanceObject>()) {
        int ci = m.InstanceDefinition?.Index ?? -1;
        if (ci < 0) continue;
        // Counts each placement, so a block placed twice in one parent adds 2.
        nestedCount[ci] = nestedCount.GetValueOrDefault(ci) + 1;
        if (scanned.Contains(d.Index) && !parent.ContainsKey(ci)) parent[ci] = d.Index;
      }
    foreach (var d in defs) result.Children[d.Index] = NestedIn(d).Where(scanned.Contains).ToList();

    // A root has depth 0, its child 1 and a grandchild 2. The guard stops the walk after 64 steps,
    // so a parent chain that loops cannot recurse without end.
    int DepthOf(int idx, int guard) =>
      guard < 64 && parent.TryGetValue(idx, out int p) ? 1 + DepthOf(p, guard + 1) : 0;

    foreach (var d in defs) {
      var top = instances.GetValueOrDefault(d.Index) ?? new List<InstanceObject>();
      int nested = nestedCount.GetValueOrDefault(d.Index);
      // Is -1 when no scanned definition nests this block.
      int p = parent.GetValueOrDefault(d.Index, -1);
      // An instance on a missing layer gives an empty path and is left out; paths that differ only
      // in case show once.
      var layers = top.Select(io => doc.Layers.FindIndex(io.Attributes.LayerIndex)?.FullPath ?? "")
        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // With no top-level instances IsVisible is true, since All holds on an empty list.
      result.Rows.Add(new ZBlockRow {
        Name = d.Name,
        IdefIndex = d.Index,
        Id = d.Id,
        Depth = DepthOf(d.Index, 0),
        ParentIdefIndex = p,
        ParentId = p >= 0 ? doc.InstanceDefinitions[p].Id : Guid.Empty,
        TopLevelCount = top.Count,
        NestedCount = nested,
        TotalCount = top.Count + nested,
        ObjectCount = d.GetObjects().Length,
        LayerDisplay = string.Join(", ", layers),
        HasNestedChildren = result.Children[d.Index].Count > 0,
        IsUnused = top.Count == 0 && nested == 0,
        IsVisible = top.All(io => !io.IsHidden),
      });
    }
    return result;
  }

  /// <summary>Every block definition that has no instance and is not nested in another block.</summary>
  public static List<int> FindUnused(ScanResult scan) =>
    scan.Rows.Where(r => r.IsUnused).Select(r => r.IdefIndex).ToList();

  /// <summary>Deletes the definitions and all their instances.</summary>
  public static void Purge(RhinoDoc doc, ScanResult scan, List<int> idefIndices) {
    // Indices already deleted or out of range are skipped.
    foreach (int idx in idefIndices)
      if (Def(doc, idx) != null) doc.InstanceDefinitions.Delete(idx, true, true);
  }

  public static List<Guid> TopLevelInstanceIds(RhinoDoc doc, int idefIndex) =>
    TopLevel(doc, idefIndex).Select(io => io.Id).ToList();

  /// <summary>The given definitions, each followed by the definitions nested in it (any depth), order kept.</summary>
  public static List<int> ExpandWithDescendants(ScanResult scan, IEnumerable<int> idefIndices) {
    // Depth-first, with each index listed once. With A holding B and B holding C, input [C, A]
    // gives [C, A, B].
    var result = new List<int>();
    var seen = new HashSet<int>();
    void Add(int idx) {
      if (!seen.Add(idx)) return;
      result.Add(idx);
      if (scan.Children.TryGetValue(idx, out var kids)) foreach (int k in kids) Add(k);
    }
    foreach (int idx in idefIndices) Add(idx);
    return result;
  }

  // ----------------------------------------------------------------- rename

  /// <summary>Renames one definition; null on success, else the reason.</summary>
  public static string RenameOne(RhinoDoc doc, int idefIndex, string newName) {
    // A block found under the new name that is this same definition does not stop the rename.
    var d = Def(doc, idefIndex);
    if (d == null) return "block definition not found";
    if (string.IsNullOrWhiteSpace(newName)) return "the name is empty";
    var other = doc.InstanceDefinitions.Find(newName);
    if (other != null && other.Index != idefIndex) return $"a block named '{other.Name}' already exists";
    return doc.InstanceDefinitions.Modify(idefIndex, newName, d.Description, true) ? null : "Rhino refused the name '" + newName + "'";
  }

  /// <summary>
  /// The name is lowered first because ToTitleCase leaves words in all capitals unchanged, so "WALL
  /// DOOR" becomes "Wall Door".
  /// </summary>
  static string CaseOf(string s, RenameCase mode) => mode switch {
    RenameCase.Upper => s.ToUpperInvariant(),
    RenameCase.Lower => s.ToLowerInvariant(),
    _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant()),
  };

  // Revit export names: "Family-Type-123456-_3D - user". The tail is the _3D view segment with
  // the user name after it; the element number is a run of five or more digits between separators.
  static readonly Regex RevitTail = new(@"[-_\s]*_?\{?3D\}?(\s*-\s*[^-]*)?$", RegexOptions.IgnoreCase);
  /// <summary>
  /// The lookahead keeps the separator after the number, so "Door-123456-Left" becomes "Door-Left".
  /// Four digits, as in "Door-1234", are kept.
  /// </summary>
  static readonly Regex RevitId = new(@"[-_\s]+\d{5,}(?=[-_\s]|$)");

  /// <summary>
  /// For example, "Family-Type-123456-_3D - user" loses the tail and then the number, giving
  /// "Family-Type". The final trim drops separators left at either end.
  /// </summary>
  static string CleanRevit(string s, RenameRule rule) {
    if (rule.CleanTail) s = RevitTail.Replace(s, "");
    if (rule.CleanId) s = RevitId.Replace(s, "");
    return s.Trim(' ', '-', '_');
  }

  /// <summary>
  /// The renames a rule makes on the targets (in their order, which sequential numbering follows);
  /// unchanged names are left out. A new name that is empty or held by another block is an error.
  /// </summary>
  public static List<PreviewChange> PreviewRename(RhinoDoc doc, ScanResult scan, List<int> targets, RenameRule rule) {
    var changes = new List<PreviewChange>();
    // The counter moves on for every target that still exists, even one whose name ends up
    // unchanged. With SeqName "Door_", start 1 and 3 digits the names are "Door_001" and
    // "Door_002". PadLeft never truncates, so 1234 stays "1234".
    int n = rule.SequentialStart;
    foreach (int idx in targets) {
      var d = Def(doc, idx);
      if (d == null) continue;
      string old = d.Name, nu = old;
      List<(int, int)> oldMarks = null, newMarks = null;
      switch (rule.Kind) {
        case RenameRuleKind.Sequential:
          nu = rule.SeqName + (n++).ToString(CultureInfo.InvariantCulture).PadLeft(rule.SeqDigits, '0');
          break;
        case RenameRuleKind.FindReplace:
          // An empty search string is skipped, because IndexOf would find it at the same position
          // each time and the loop would never advance.
          if (string.IsNullOrEmpty(rule.Find)) break;
          oldMarks = new(); newMarks = new();
          var sb = new System.Text.StringBuilder();
          int at = 0;
          // Matching ignores case but the replacement goes in as typed. Old "DoorDOOR" with find
          // "door" and replace "Win" gives "WinWin", with old marks (0,4),(4,4) and new marks
          // (0,3),(3,3).
          for (int i = old.IndexOf(rule.Find, StringComparison.OrdinalIgnoreCase); i >= 0;
               i = old.IndexOf(rule.Find, at, StringComparison.OrdinalIgnoreCase)) {
            sb.Append(old, at, i - at);
            oldMarks.Add((i, rule.Find.Length));
            newMarks.Add((sb.Length, rule.Replace.Length));
            sb.Append(rule.Replace);
            at = i + rule.Find.Length;
          }
          sb.Append(old, at, old.Length - at);
          nu = sb.ToString();
          break;
        case RenameRuleKind.PrefixSuffix:
          nu = rule.Prefix + old + rule.Suffix;
          // The mark for an empty prefix or suffix has length 0.
          newMarks = new() { (0, rule.Prefix.Length), (rule.Prefix.Length + old.Length, rule.Suffix.Length) };
          break;
        case RenameRuleKind.Case:
          nu = CaseOf(old, rule.CaseMode);
          break;
        case RenameRuleKind.CleanRevit:
          nu = CleanRevit(old, rule);
          break;
      }
      // The comparison is ordinal, so a change of case alone still counts as a rename.
      if (nu == old) continue;
      changes.Add(new PreviewChange { IdefIndex = idx, Kind = "Rename", OldValue = old, NewValue = nu, OldMarks = oldMarks, NewMarks = newMarks });
    }

    // Names held after the run: every other block keeps its own.
    var renamed = changes.Select(c => c.IdefIndex).ToHashSet();
    // Blocks being renamed give up their old names, so two blocks can swap names. The check
    // ignores case.
    var taken = new HashSet<string>(LiveDefs(doc).Where(d => !renamed.Contains(d.Index)).Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
    foreach (var c in changes) {
      if (string.IsNullOrWhiteSpace(c.NewValue)) { c.IsError = true; c.ErrorMessage = "the new name is empty"; continue; }
      // This applies only to the Revit clean-up with auto-numbering: a taken "Door" becomes
      // "Door_2", then "Door_3", and so on until the name is free.
      if (rule.Kind == RenameRuleKind.CleanRevit && rule.CleanAutoNumber && taken.Contains(c.NewValue)) {
        string stem = c.NewValue;
        for (int k = 2; taken.Contains(c.NewValue); k++) c.NewValue = stem + "_" + k.ToString(CultureInfo.InvariantCulture);
      }
      // Each accepted new name is added to the set, so when two changes pick the same name the
      // later one is the error.
      if (!taken.Add(c.NewValue)) { c.IsError = true; c.ErrorMessage = $"the name '{c.NewValue}' is already used"; }
    }
    return changes;
  }

  /// <summary>Renames every non-error row. Names are first parked, so blocks can swap names.</summary>
  public static void ApplyRename(RhinoDoc doc, List<PreviewChange> changes) {
    // Rows whose definition is gone are dropped. The first pass gives every block a unique
    // temporary name, so the second pass never meets a name still held by another block of the
    // batch.
    var ok = changes.Where(c => !c.IsError && Def(doc, c.IdefIndex) != null).ToList();
    foreach (var c in ok) {
      var d = Def(doc, c.IdefIndex);
      doc.InstanceDefinitions.Modify(c.IdefIndex, "zBlockManager-" + Guid.NewGuid().ToString("N"), d.Description, true);
    }
    foreach (var c in ok)
      doc.InstanceDefinitions.Modify(c.IdefIndex, c.NewValue, Def(doc, c.IdefIndex).Description, true);
  }

  // ----------------------------------------------------------------- layer

  static string LayerPath(RhinoDoc doc, int layerIndex) => doc.Layers.FindIndex(layerIndex)?.FullPath ?? "";

  /// <summary>Blocks whose top-level instances are not all on the layer yet.</summary>
  public static List<PreviewChange> PreviewLayer(RhinoDoc doc, ScanResult scan, List<int> idefIndices, int layerIndex) {
    var changes = new List<PreviewChange>();
    // Is empty when the layer index is unknown.
    string path = LayerPath(doc, layerIndex);
    foreach (int idx in idefIndices) {
      var top = TopLevel(doc, idx);
      // Blocks without top-level instances, or with all of them already on the layer, have nothing
      // to move.
      if (top.Count == 0 || top.All(io => io.Attributes.LayerIndex == layerIndex)) continue;
      var row = scan.Rows.FirstOrDefault(r => r.IdefIndex == idx);
      changes.Add(new PreviewChange {
        IdefIndex = idx, Kind = "Layer",
        OldValue = row?.LayerDisplay ?? string.Join(", ", top.Select(io => LayerPath(doc, io.Attributes.LayerIndex)).Distinct()),
        NewValue = path,
      });
    }
    return changes;
  }

  /// <summary>Moves every top-level instance onto the layer; contents, scale and block identity are unchanged.</summary>
  public static void ApplyLayer(RhinoDoc doc, List<int> idefIndices, int layerIndex) {
    foreach (int idx in idefIndices) MoveToLayer(doc, TopLevel(doc, idx), layerIndex);
  }

  /// <summary>
  /// Attributes are duplicated before editing. The count includes only instances actually moved,
  /// not those already on the layer.
  /// </summary>
  static int MoveToLayer(RhinoDoc doc, IEnumerable<InstanceObject> instances, int layerIndex) {
    int moved = 0;
    foreach (var io in instances) {
      if (io.Attributes.LayerIndex == layerIndex) continue;
      var a = io.Attributes.Duplicate();
      a.LayerIndex = layerIndex;
      if (doc.Objects.ModifyAttributes(io, a, true)) moved++;
    }
    return moved;
  }

  /// <summary>One layer per block, named after it (an existing same-named layer is reused); returns the instances moved.</summary>
  public static int AutoLayerByBlockName(RhinoDoc doc, List<int> idefIndices) {
    int moved = 0;
    foreach (int idx in idefIndices) {
      var d = Def(doc, idx);
      if (d == null) continue;
      // A layer found by the block's name is reused, otherwise one is added. A negative index from
      // Add means it failed, and that block is skipped.
      var layer = doc.Layers.FindName(d.Name);
      int li = layer?.Index ?? doc.Layers.Add(new Layer { Name = d.Name });
      if (li < 0) continue;
      moved += MoveToLayer(doc, TopLevel(doc, idx), li);
    }
    return moved;
  }

  // ----------------------------------------------------------------- colour

  static IEnumerable<RhinoObject> Members(RhinoDoc doc, List<int> idefIndices) =>
    idefIndices.Select(i => Def(doc, i)).Where(d => d != null).SelectMany(d => d.GetObjects());

  /// <summary>
  /// Only the direct members of each definition change, which affects every instance of it. Blocks
  /// nested inside keep their own members' colour source.
  /// </summary>
  static int SetMembersColorSource(RhinoDoc doc, List<int> idefIndices, ObjectColorSource source) {
    int n = 0;
    foreach (var m in Members(doc, idefIndices).ToList()) {
      var a = m.Attributes.Duplicate();
      a.ColorSource = source;
      if (doc.Objects.ModifyAttributes(m, a, true)) n++;
    }
    return n;
  }

  /// <summary>By Parent: the members take the colour of the layer the instance sits on.</summary>
  public static int SetMembersColorByParent(RhinoDoc doc, List<int> idefIndices) =>
    SetMembersColorSource(doc, idefIndices, ObjectColorSource.ColorFromParent);

  public static int SetMembersColorByLayer(RhinoDoc doc, List<int> idefIndices) =>
    SetMembersColorSource(doc, idefIndices, ObjectColorSource.ColorFromLayer);

  /// <summary>
  /// Returns false when the definitions have no members at all.
  /// </summary>
  public static bool AllMembersColorByParent(RhinoDoc doc, List<int> idefIndices) {
    var members = Members(doc, idefIndices).ToList();
    return members.Count > 0 && members.All(m => m.Attributes.ColorSource == ObjectColorSource.ColorFromParent);
  }

  // ----------------------------------------------------------------- visibility

  public static void SetBlocksVisible(RhinoDoc doc, List<int> idefIndices, bool visible) {
    // Only top-level instances are changed; nested ones follow the instance that holds them.
    foreach (int idx in idefIndices)
      foreach (var io in TopLevel(doc, idx))
        if (visible) doc.Objects.Show(io, true); else doc.Objects.Hide(io, true);
  }

  public static void ShowAllBlocks(RhinoDoc doc) {
    foreach (var io in doc.Objects.OfType<InstanceObject>().ToList())
      if (io.IsHidden) doc.Objects.Show(io, true);
  }

  /// <summary>Shows only the given blocks' instances; every other object is hidden.</summary>
  public static void IsolateBlocks(RhinoDoc doc, List<int> idefIndices) {
    // Everything else is hidden, other blocks' instances included.
    var keep = idefIndices.SelectMany(i => TopLevelInstanceIds(doc, i)).ToHashSet();
    foreach (var o in doc.Objects.ToList())
      if (keep.Contains(o.Id)) doc.Objects.Show(o, true); else doc.Objects.Hide(o, true);
  }

  // ----------------------------------------------------------------- scale

  // Scale factor along each of the instance's own axes.
  static double[] AxisScales(Transform x) => new[] {
    Math.Sqrt(x.M00 * x.M00 + x.M10 * x.M10 + x.M20 * x.M20),
    Math.Sqrt(x.M01 * x.M01 + x.M11 * x.M11 + x.M21 * x.M21),
    Math.Sqrt(x.M02 * x.M02 + x.M12 * x.M12 + x.M22 * x.M22),
  };

  /// <summary>
  /// A mirrored axis still has length 1, so a mirror alone is not a scale. A 2x stretch along X
  /// gives scales [2, 1, 1] and counts.
  /// </summary>
  public static bool InstanceHasNonUnitScale(InstanceObject io) =>
    AxisScales(io.InstanceXform).Any(s => Math.Abs(s - 1.0) > 1e-6);

  /// <summary>Blocks with at least one top-level instance whose scale is not 1; blocksChecked counts the blocks that have instances.</summary>
  public static List<ScaledBlock> FindScaledBlocks(RhinoDoc doc, out int blocksChecked) {
    var result = new List<ScaledBlock>();
    blocksChecked = 0;
    var instances = InstancesByDef(doc);
    foreach (var d in LiveDefs(doc)) {
      // Blocks with no top-level instance are skipped and not counted as checked.
      if (!instances.TryGetValue(d.Index, out var top)) continue;
      blocksChecked++;
      var scaled = top.Where(InstanceHasNonUnitScale).ToList();
      if (scaled.Count == 0) continue;
      var b = new ScaledBlock { IdefIndex = d.Index, Name = d.Name, TotalInstances = top.Count, ScaledInstances = scaled.Select(io => io.Id).ToList() };
      for (int a = 0; a < 3; a++) {
        // The ranges cover scaled instances only; unit-scale instances of the same block are left
        // out.
        b.MinScale[a] = scaled.Min(io => AxisScales(io.InstanceXform)[a]);
        b.MaxScale[a] = scaled.Max(io => AxisScales(io.InstanceXform)[a]);
      }
      result.Add(b);
    }
    return result;
  }

  /// <summary>Scale back to 1 about the insertion point, keeping position and rotation; false for a degenerate transform.</summary>
  public static bool ResetInstanceScale(RhinoDoc doc, InstanceObject io) {
    var x = io.InstanceXform;
    var u = new Vector3d(x.M00, x.M10, x.M20);
    var v = new Vector3d(x.M01, x.M11, x.M21);
    var w = new Vector3d(x.M02, x.M12, x.M22);
    // Orthonormal axes from the instance's axes (Gram-Schmidt); a mirror stays a mirror.
    if (!u.Unitize()) return false;
    v -= (v * u) * u;
    if (!v.Unitize()) return false;
    var wn = Vector3d.CrossProduct(u, v);
    // w decides the direction of the third axis, so the determinant keeps its sign.
    if (w * wn < 0) wn = -wn;
    if (!wn.Unitize()) return false;
    // This is the instance's rotation (or mirror) at its own insertion point; scale and shear are
    // dropped.
    var r = Transform.Identity;
    r.M00 = u.X; r.M10 = u.Y; r.M20 = u.Z;
    r.M01 = v.X; r.M11 = v.Y; r.M21 = v.Z;
    r.M02 = wn.X; r.M12 = wn.Y; r.M22 = wn.Z;
    r.M03 = x.M03; r.M13 = x.M13; r.M23 = x.M23;
    // Applying r * inv to an object placed by x leaves it placed by r.
    if (!x.TryGetInverse(out var inv)) return false;
    // Guid.Empty means the object was not transformed.
    return doc.Objects.Transform(io, r * inv, true) != Guid.Empty;
  }

  // ----------------------------------------------------------------- base point

  static string Xyz(Vector3d v) => string.Format(CultureInfo.InvariantCulture, "{0:0.###}, {1:0.###}, {2:0.###}", v.X, v.Y, v.Z);

  /// <summary>Each block's base point, from the origin to the origin moved by its delta (block coordinates).</summary>
  public static List<PreviewChange> PreviewBasePoint(RhinoDoc doc, ScanResult scan, List<int> idefIndices, Dictionary<int, Vector3d> deltaByIdef) {
    var changes = new List<PreviewChange>();
    foreach (int idx in idefIndices) {
      // Blocks without a delta, or with one shorter than 1e-9, are left out. The old base point is
      // always the block's origin in its own coordinates.
      if (!deltaByIdef.TryGetValue(idx, out var delta) || delta.Length < 1e-9) continue;
      var d = Def(doc, idx);
      changes.Add(new PreviewChange {
        IdefIndex = idx, Kind = "BasePoint", OldValue = Xyz(Vector3d.Zero), NewValue = Xyz(delta),
        IsError = d == null, ErrorMessage = d == null ? "block definition not found" : null,
      });
    }
    return changes;
  }

  /// <summary>
  /// Moves each block's base point by its delta: the definition's geometry moves by -delta and every
  /// reference to it (top-level or nested) by +delta in its own frame, so nothing moves in the model.
  /// </summary>
  public static void ApplyBasePoint(RhinoDoc doc, List<int> idefIndices, Dictionary<int, Vector3d> deltaByIdef) {
    // Only live definitions that have a delta take part. For example, take an unscaled instance at
    // (10,0,0) and delta (1,0,0): a member point at (1,0,0) moves to (0,0,0) and the instance
    // moves to (11,0,0), so the point stays at 11 in the model. A singular placement is left as it
    // is.
    var deltas = idefIndices.Where(i => Def(doc, i) != null && deltaByIdef.ContainsKey(i)).ToDictionary(i => i, i => deltaByIdef[i]);
    // Keeps a reference where it was once its definition's origin moves by delta.
    Transform Compensation(Transform placed, Vector3d delta) =>
      placed.TryGetInverse(out var inv) ? placed * Transform.Translation(delta) * inv : Transform.Identity;

    // Every live definition is visited, since any of them may nest a moved block; only those with
    // a change are rewritten.
    foreach (var d in LiveDefs(doc).ToList()) {
      bool own = deltas.TryGetValue(d.Index, out var delta);
      var members = d.GetObjects();
      bool touched = own;
      var geometry = new List<GeometryBase>();
      foreach (var m in members) {
        var g = m.Geometry.Duplicate();
        if (own) g.Transform(Transform.Translation(-delta));
        if (m is InstanceObject mi && mi.InstanceDefinition is InstanceDefinition child && deltas.TryGetValue(child.Index, out var cd)
            && g is InstanceReferenceGeometry rg) {
          g.Transform(Compensation(rg.Xform, cd));
          touched = true;
        }
        geometry.Add(g);
      }
      // Members keep their attributes, in the same order.
      if (touched) doc.InstanceDefinitions.ModifyGeometry(d.Index, geometry, members.Select(m => m.Attributes));
    }
    // Top-level instances are moved after the definitions.
    foreach (var kv in deltas)
      foreach (var io in TopLevel(doc, kv.Key))
        doc.Objects.Transform(io, Compensation(io.InstanceXform, kv.Value), true);
  }

  // ----------------------------------------------------------------- duplicates

  // What a definition holds: per member its type, rounded box and rounded shape points, and for a nested block which block it places.
  static string Signature(InstanceDefinition d, double tol) {
    // Coordinates are rounded to whole tolerance steps, so with tolerance 0.01 the value 1.234
    // becomes "123".
    string R(double v) => Math.Round(v / tol).ToString(CultureInfo.InvariantCulture);
    string P(Point3d p) => R(p.X) + "," + R(p.Y) + "," + R(p.Z) + "/";
    // Member strings are sorted, so the order of members does not affect the signature.
    return string.Join(";", d.GetObjects().Select(m => {
      var g = m.Geometry;
      var bb = g.GetBoundingBox(true);
      string s = g.ObjectType + ":" + R(bb.Min.X) + "," + R(bb.Min.Y) + "," + R(bb.Min.Z) + "," + R(bb.Max.X) + "," + R(bb.Max.Y) + "," + R(bb.Max.Z);
      // The type is recorded before an extrusion is turned into a Brep, whose vertices and edge
      // midpoints are then compared.
      if (g is Extrusion ex) g = ex.ToBrep();
      if (g is Curve c) s += ":" + P(c.PointAtStart) + P(c.PointAt(c.Domain.Mid)) + P(c.PointAtEnd);
      else if (g is Brep b) s += ":" + string.Concat(b.Vertices.Select(v => P(v.Location))) + string.Concat(b.Edges.Select(e => P(e.PointAt(e.Domain.Mid))));
      else if (g is Mesh me) s += ":" + string.Concat(me.Vertices.Select(v => P(v))) + me.Faces.Count;
      // A nested block matches only when it places the same definition with the same transform.
      if (m is InstanceObject mi) s += ":" + mi.InstanceDefinition?.Id + ":" + mi.InstanceXform;
      return s;
    }).OrderBy(s => s, StringComparer.Ordinal));
  }

  /// <summary>Groups of scanned blocks holding the same geometry; the first index of a group is the one kept.</summary>
  public static List<DuplicateGroup> DetectDuplicates(RhinoDoc doc, ScanResult scan) {
    // The floor keeps the divisor in R away from zero.
    double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-9);
    var groups = new List<DuplicateGroup>();
    // Empty definitions never form a group. Sorting by index makes the lowest index the one kept.
    foreach (var g in scan.Rows.Select(r => Def(doc, r.IdefIndex)).Where(d => d != null && d.GetObjects().Length > 0)
               .OrderBy(d => d.Index).GroupBy(d => Signature(d, tol)))
      if (g.Count() > 1) groups.Add(new DuplicateGroup { GroupId = groups.Count, IdefIndices = g.Select(d => d.Index).ToList() });
    return groups;
  }

  /// <summary>Every instance of a group's other blocks (top-level or nested) is placed as the first block instead, then those blocks are deleted.</summary>
  public static void MergeDuplicateGroups(RhinoDoc doc, List<DuplicateGroup> groups) {
    // Maps each block to be merged away onto the block that replaces it.
    var into = new Dictionary<int, InstanceDefinition>();
    foreach (var g in groups) {
      var keep = g.IdefIndices.Count > 1 ? Def(doc, g.IdefIndices[0]) : null;
      if (keep == null) continue;
      foreach (int v in g.IdefIndices.Skip(1)) if (Def(doc, v) != null) into[v] = keep;
    }
    if (into.Count == 0) return;
    // Definitions being merged away are not rewritten. Others that nest one get a reference to the
    // kept block with the same transform.
    foreach (var d in LiveDefs(doc).Where(d => !into.ContainsKey(d.Index)).ToList()) {
      var members = d.GetObjects();
      if (!members.OfType<InstanceObject>().Any(mi => mi.InstanceDefinition != null && into.ContainsKey(mi.InstanceDefinition.Index))) continue;
      var geometry = members.Select(m => m is InstanceObject mi && mi.InstanceDefinition != null && into.TryGetValue(mi.InstanceDefinition.Index, out var k)
        ? new InstanceReferenceGeometry(k.Id, mi.InstanceXform) : m.Geometry.Duplicate()).ToList();
      doc.InstanceDefinitions.ModifyGeometry(d.Index, geometry, members.Select(m => m.Attributes));
    }
    foreach (var kv in into) {
      foreach (var io in TopLevel(doc, kv.Key)) {
        // The replacement takes over the transform and attributes; the old instance is deleted
        // only after the new one was added.
        if (doc.Objects.AddInstanceObject(kv.Value.Index, io.InstanceXform, io.Attributes.Duplicate()) != Guid.Empty)
          doc.Objects.Delete(io, true, true);
      }
      // Deletes the definition along with any instance still left.
      doc.InstanceDefinitions.Delete(kv.Key, true, true);
    }
  }

  // ----------------------------------------------------------------- setup wizard state

  public static bool IsGuided(RhinoDoc doc) => doc.Strings.GetValue(Section, "guided") == "1";

  /// <summary>
  /// Stored as "1" or "0"; IsGuided is true only for "1".
  /// </summary>
  public static void SetGuided(RhinoDoc doc, bool guided) => doc.Strings.SetString(Section, "guided", guided ? "1" : "0");

  public static HashSet<Guid> GetExcludedBlocks(RhinoDoc doc) {
    var ids = new HashSet<Guid>();
    // The ids are comma-separated. Entries that do not parse are dropped, and a missing value
    // gives an empty set.
    foreach (var s in (doc.Strings.GetValue(Section, "excluded") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
      if (Guid.TryParse(s, out var id)) ids.Add(id);
    return ids;
  }

  /// <summary>
  /// Duplicate ids are written once.
  /// </summary>
  public static void SetExcludedBlocks(RhinoDoc doc, IEnumerable<Guid> ids) =>
    doc.Strings.SetString(Section, "excluded", string.Join(",", ids.Distinct()));

  /// <summary>
  /// Stored by the enum member's name.
  /// </summary>
  public static void SetScanScope(RhinoDoc doc, ScanScope scope) => doc.Strings.SetString(Section, "scope", scope.ToString());

  /// <summary>Blocks with at least minInstances top-level instances, most first; with the document's definition, instance and unused counts.</summary>
  public static List<HeavyBlock> FindHeavyBlocks(RhinoDoc doc, int minInstances, out int defCount, out int instCount, out int unusedCount) {
    // "Unused" here follows the scan's rule but covers every live definition, excluded ones too.
    // Blocks with equal counts are ordered by name, ignoring case.
    var instances = InstancesByDef(doc);
    var defs = LiveDefs(doc).ToList();
    var nested = defs.SelectMany(NestedIn).ToHashSet();
    defCount = defs.Count;
    instCount = instances.Values.Sum(l => l.Count);
    unusedCount = defs.Count(d => !instances.ContainsKey(d.Index) && !nested.Contains(d.Index));
    return defs.Where(d => instances.TryGetValue(d.Index, out var l) && l.Count >= minInstances)
      .Select(d => new HeavyBlock { Name = d.Name, Id = d.Id, Instances = instances[d.Index].Count })
      .OrderByDescending(h => h.Instances).ThenBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ToList();
  }
}
