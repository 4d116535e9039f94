using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace BrabeVik;

public static class ZBboxParser {
  // West, South, East, North.
  public static (double west, double south, double east, double north) ByOrder(IReadOnlyList<double> v, int order) =>
    order == 1 ? (v[1], v[0], v[3], v[2]) : order == 2 ? (v[1], v[2], v[3], v[0]) : (v[0], v[1], v[2], v[3]);

  /// <summary>
  /// The strict &lt; rejects zero-width boxes and boxes where west &gt; east, such as ones crossing
  /// the antimeridian.
  /// </summary>
  public static bool Valid((double west, double south, double east, double north) b) =>
    b.west >= -180 && b.east <= 180 && b.south >= -90 && b.north <= 90 && b.west < b.east && b.south < b.north;

  /// Pulls out every real number in the pasted text, in order - so it doesn't
  /// matter whether they come space, comma or plus separated; other text
  /// is simply ignored.
  public static List<double> Numbers(string text) {
    // A shared link encodes it (%3D then %2C) - unwrap that first.
    text = text.Trim();
    // If unescaping throws, the raw text is parsed as is.
    try { text = Uri.UnescapeDataString(text); } catch (UriFormatException) { }

    // Only the link's own map range (bbox=) is wanted - cut from there to
    // the next delimiter, or every number in the whole URL collides.
    int i = text.IndexOf("bbox=", StringComparison.OrdinalIgnoreCase);
    if (i >= 0) {
      // The 5 skips the "bbox=" key itself.
      text = text.Substring(i + 5);
      int cut = text.IndexOfAny(new[] { '&', '#', ' ', '\t', '\r', '\n' });
      if (cut >= 0) text = text.Substring(0, cut);
    }

    var nums = new List<double>();
    // U+2212 minus is mapped to '-' so negative coordinates keep their sign. No exponents: ".5"
    // reads as 5, and "1,5" reads as two numbers.
    foreach (Match m in Regex.Matches(text.Replace('\u2212', '-'), @"-?\d+(?:\.\d+)?")) {
      if (double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
        nums.Add(d);
    }
    return nums;
  }
  /// <summary>
  /// Index matches the order argument of ByOrder.
  /// </summary>
  public static readonly string[] OrderNames = { "West, South, East, North", "South, West, North, East", "North, West, South, East" };

  /// <summary>
  /// Parse in the preferred order when that makes a valid rectangle. Otherwise:
  /// if exactly one order makes a valid rectangle, use it. More than one makes it
  /// genuinely ambiguous, so fail rather than guess.
  /// </summary>
  public static bool TryParse(string text, int preferredOrder, out (double, double, double, double) box, out int usedOrder, out string error) {
    box = default; usedOrder = preferredOrder; error = "";
    var nums = Numbers(text);
    if (nums.Count != 4) {
      // Saying WHY matters as much as failing - "Found 10" without the hint
      // looks like the parser is broken.
      error = nums.Count == 0
        ? "No numbers found."
        : $"Found {nums.Count} numbers, need exactly 4. Draw a rectangle on the map first, then copy the link.";
      return false;
    }
    // Clamped to the three orders ByOrder and OrderNames know.
    preferredOrder = Math.Clamp(preferredOrder, 0, 2);
    box = ByOrder(nums, preferredOrder); usedOrder = preferredOrder;
    if (Valid(box)) return true;

    var hits = new List<int>();
    for (int o = 0; o < 3; o++) if (Valid(ByOrder(nums, o))) hits.Add(o);
    // Zero valid orders and several valid orders both end in the same error.
    if (hits.Count == 1) {
      usedOrder = hits[0];
      box = ByOrder(nums, usedOrder);
      return true;
    }
    error = "These four numbers do not make a valid rectangle in that order. Check the order.";
    return false;
  }
}

public class ZBlockRow {
  public string Name = "";
  public int IdefIndex;
  public Guid Id;
  public int Depth;
  public int ParentIdefIndex = -1;
  public Guid ParentId;
  public int TopLevelCount;
  public int NestedCount;
  public int TotalCount;
  public int ObjectCount;
  public string LayerDisplay = "";
  public bool IsDuplicateGroup;
  public int DuplicateGroupId = -1;
  public bool HasNestedChildren;
  public bool IsUnused;
  public bool IsVisible = true;
  public Point3d? BasePoint;
}

/// <summary>
/// Preview record for one changed block definition: the kind of change, its
/// old/new value with their marks, and whether the commit would hit an error there.
/// </summary>

public class PreviewChange {
  public int IdefIndex;
  public string Kind = "";
  public string OldValue = "";
  public string NewValue = "";
  public List<(int, int)> OldMarks;
  public List<(int, int)> NewMarks;
  /// True when the commit would hit an error on this block.
  public bool IsError;
  public string ErrorMessage;
}

/// <summary>
/// One set of duplicate blocks - the definition indices (IdefIndex) of its members.
/// </summary>

public class DuplicateGroup {
  public int GroupId;
  public List<int> IdefIndices = new();
}

public enum RenameRuleKind { Sequential, FindReplace, PrefixSuffix, Case, CleanRevit }

public enum RenameCase { Upper, Lower, Title }

public class RenameRule {
  public RenameRuleKind Kind;
  public string Find = "";
  public string Replace = "";
  public string SeqName = "";
  public int SeqDigits = 3;
  public string SequentialTemplate = "";
  public int SequentialStart = 1;
  public string Prefix = "";
  public string Suffix = "";
  public RenameCase CaseMode = RenameCase.Title;
  public bool CleanTail = true;
  public bool CleanId = true;
  public bool CleanAutoNumber = true;
}
