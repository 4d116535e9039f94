using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Rhino.DocObjects;

namespace BrabeVik;

/// <summary>
/// Per-command Revit family mapping, stored as Rhino user strings on baked output. Each bake command
/// keeps its Category/Family/Type; blank Family/Type means unmapped. Settings persist via
/// <see cref="ZSessionSettings"/>; Import/Export read and write external .txt / .xlsx. Keys follow
/// the `zRevitMapping:<cmd>:Category` / `:Family` / `:Type` convention.
/// </summary>
public static class ZRevitMapping
{
    private const string KeyPrefix = "zRevitMapping";

    // Revit user-string keys written onto baked objects.
    public const string CategoryUserKey = "RVT_Category";
    public const string FamilyUserKey = "RVT_Family";
    public const string TypeUserKey = "RVT_Type";

    // Commands whose standalone dialog carries a glass row (Glass Category + Glass Family/Type).
    // Not every surface command has glass, so the Edit/Import tables show Glass cells only for these.
    public static readonly HashSet<string> HasGlassRow = new()
    {
        "zCurtainWall",
    };

    // Per-command Glass Category persists independently of the Category row.
    public static readonly Dictionary<string, string> GlassCategoryDefault = new()
    {
        ["zCurtainWall"] = "Curtain Panels",
    };

    /// <summary>
    /// For example, CategoryKey("zRoof") gives "zRevitMapping:zRoof:Category".
    /// </summary>
    private static string CategoryKey(string command) => $"{KeyPrefix}:{command}:Category";
    private static string FamilyKey(string command) => $"{KeyPrefix}:{command}:Family";
    private static string TypeKey(string command) => $"{KeyPrefix}:{command}:Type";
    private static string GlassCategoryKey(string command) => $"{KeyPrefix}:{command}:GlassCategory";

    /// <summary>Get the mapping for a command. Unset reads fall back to <see cref="Defaults"/>.</summary>
    public static (string Category, string Family, string Type) GetMapping(string command)
    {
        // The sentinel tells a key that was never stored apart from one stored as "". A stored ""
        // means the user left the field unmapped, so it must not fall back to Defaults.
        const string unset = "\0__unset__";
        var category = ZSessionSettings.Instance.GetString(CategoryKey(command), unset);
        var family = ZSessionSettings.Instance.GetString(FamilyKey(command), unset);
        var type = ZSessionSettings.Instance.GetString(TypeKey(command), unset);
        // Defaults apply only when all three keys are unset. Once any key is stored, the missing
        // ones read as "" and no default is mixed in.
        if (category == unset && family == unset && type == unset
            && Defaults.TryGetValue(command, out var def))
        {
            return def;
        }
        return (
            category == unset ? "" : category,
            family == unset ? "" : family,
            type == unset ? "" : type);
    }

    public static void SetMapping(string command, string category, string family, string type)
    {
        // Null is stored as "", so the value counts as set and GetMapping will not substitute
        // Defaults.
        ZSessionSettings.Instance.SetString(CategoryKey(command), category ?? "");
        ZSessionSettings.Instance.SetString(FamilyKey(command), family ?? "");
        ZSessionSettings.Instance.SetString(TypeKey(command), type ?? "");
    }

    public static void ResetMapping(string command)
    {
        // The defaults are written out as stored values, so a reset command no longer reads
        // Defaults. A later change to Defaults won't reach it until it is reset again.
        var (cat, fam, typ) = Defaults.TryGetValue(command, out var def) ? def : ("", "", "");
        SetMapping(command, cat, fam, typ);
    }

    /// <summary>Get the glass category for a command. Unset reads fall back to <see cref="GlassCategoryDefault"/>.</summary>
    public static string GetGlassCategory(string command)
    {
        const string unset = "\0__unset__";
        var v = ZSessionSettings.Instance.GetString(GlassCategoryKey(command), unset);
        // An explicitly stored "" is returned as is, not replaced by GlassCategoryDefault.
        return v != unset
            ? v
            : (GlassCategoryDefault.TryGetValue(command, out var def) ? def : "");
    }

    public static void SetGlassCategory(string command, string category) =>
        ZSessionSettings.Instance.SetString(GlassCategoryKey(command), category ?? "");

    public static void ResetGlassCategory(string command) =>
        SetGlassCategory(command, GlassCategoryDefault.TryGetValue(command, out var def) ? def : "");

    /// <summary>Stamp a command's mapping onto an attribute set.</summary>
    public static void Stamp(ObjectAttributes attr, string command)
    {
        var (cat, fam, typ) = GetMapping(command);
        // Blank values are still written, so every stamped object carries all three keys.
        attr.SetUserString(CategoryUserKey, cat);
        attr.SetUserString(FamilyUserKey, fam);
        attr.SetUserString(TypeUserKey, typ);
    }

    /// <summary>Stamp the glass mapping (Family/Type + Glass Category) onto a glass output.</summary>
    public static void StampGlass(ObjectAttributes attr, string command)
    {
        // Glass output shares Family/Type with the main row; only the Category is swapped for the
        // separate glass category.
        var (_, fam, typ) = GetMapping(command);
        var cat = GetGlassCategory(command);
        attr.SetUserString(CategoryUserKey, cat);
        attr.SetUserString(FamilyUserKey, fam);
        attr.SetUserString(TypeUserKey, typ);
    }

    /// <summary>
    /// Commands with a baked Revit output — the rows Edit / Import / Export act on. Each bake command
    /// keeps its own Category / Family / Type.
    /// </summary>
    public static readonly (string Id, string Label)[] BakeCapableCommands =
    {
        ("zStairByCrv", "Stair (By Curve)"),
        ("zStairByRegion", "Stair (By Region)"),
        ("zSpiralStair", "Spiral Stair"),
        ("zRoof", "Roof"),
        ("zRailing", "Railing"),
        ("zRailingSide", "Railing (Side Mount)"),
        ("zWindow", "Window"),
        ("zLouver", "Louver"),
        ("zCurtainWall", "Curtain Wall"),
        ("zDoor", "Door"),
    };

    /// <summary>
    /// Family defaults per bake command, used until the user stores an override.
    /// </summary>
    public static readonly Dictionary<string, (string Category, string Family, string Type)> Defaults = new()
    {
        ["zStairByCrv"] = ("Stairs", "Assembled Stair", "Monolithic Stair"),
        ["zStairByRegion"] = ("Stairs", "Assembled Stair", "Monolithic Stair"),
        ["zSpiralStair"] = ("Stairs", "Spiral Stair", "Spiral Stair"),
        ["zRoof"] = ("Roofs", "Basic Roof", "Generic - 9\""),
        ["zRailing"] = ("Railings", "Guardrail - Pipe", "1100mm"),
        ["zRailingSide"] = ("Railings", "Guardrail - Pipe", "1100mm"),
        ["zWindow"] = ("Windows", "Fixed", "36\" x 48\""),
        ["zLouver"] = ("Generic Models", "", ""),
        ["zCurtainWall"] = ("Curtain Systems", "Curtain System", "Curtain System 1"),
        ["zDoor"] = ("Doors", "Single-Flush", "36\" x 84\""),
    };

    /// <summary>
    /// Standard Revit family-category names for the Category ComboBox. A static list, not enumerated
    /// from a loaded Revit. Names match <see cref="Defaults"/>.
    /// </summary>
    public static readonly string[] Categories = new[]
    {
        "Casework", "Ceilings", "Columns", "Curtain Panels", "Curtain Systems",
        "Curtain Wall Mullions", "Doors", "Entourage", "Floors", "Furniture",
        "Furniture Systems", "Generic Models", "Mass", "Model Groups", "Parking",
        "Planting", "Railings", "Ramps", "Roads", "Roofs", "Site", "Specialty Equipment",
        "Stairs", "Structural Columns", "Structural Foundations", "Structural Framing",
        "Structural Trusses", "Topography", "Walls", "Windows",
    };

    public readonly struct ImportRow
    {
        public readonly string Command;
        public readonly bool Applied;   // false = unknown command, row ignored
        public ImportRow(string command, bool applied) { Command = command; Applied = applied; }
    }

    /// <summary>
    /// Apply parsed (command, category, family, type) rows. Rows whose command isn't in
    /// <see cref="BakeCapableCommands"/> are reported back as not-applied.
    /// </summary>
    public static List<ImportRow> ApplyImportRows(IEnumerable<(string Command, string Cat, string Fam, string Typ)> rows)
    {
        var known = new HashSet<string>(BakeCapableCommands.Select(c => c.Id));
        var results = new List<ImportRow>();
        foreach (var (cmd, cat, fam, typ) in rows)
        {
            // Lookup uses the default string comparer, so the command must match the Id's case
            // exactly. With duplicate commands, the last row wins and every row is reported.
            var applied = known.Contains(cmd);
            // A blank cell is stored as "", which marks the field unmapped instead of restoring
            // its default.
            if (applied) SetMapping(cmd, cat, fam, typ);
            results.Add(new ImportRow(cmd, applied));
        }
        return results;
    }

    /// <summary>Parse a tab-delimited .txt import file into raw rows (skips the header row and blank lines).</summary>
    public static List<(string, string, string, string)> ImportTxt(string path)
    {
        var rows = new List<(string, string, string, string)>();
        foreach (var line in File.ReadAllLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cells = line.Split('\t');
            // Short rows pad missing cells with "", so a row carrying only a command imports as
            // unmapped rather than failing.
            string Cell(int i) => i < cells.Length ? cells[i].Trim() : "";
            // Any row whose first cell is "Command", in any case, is treated as a header and
            // skipped wherever it appears. This matches the header written by ExportTxt.
            if (cells.Length != 0 && cells[0].Trim().Equals("Command", StringComparison.OrdinalIgnoreCase)) continue;
            rows.Add((Cell(0), Cell(1), Cell(2), Cell(3)));
        }
        return rows;
    }

    /// <summary>Parse the first worksheet of an .xlsx import file into raw rows (skips the header row).</summary>
    public static List<(string, string, string, string)> ImportXlsx(string path)
    {
        var rows = new List<(string, string, string, string)>();
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First(); // first sheet's used range, any sheet name
        var used = ws.RangeUsed();
        // An empty sheet has no used range, and the import yields no rows.
        if (used is null) return rows;
        string Val(int col, IXLRangeRow row) => row.Cell(col).GetString().Trim();
        // The first used row is always dropped, whatever it contains. RowsUsed skips empty rows,
        // so a header below blank rows is still the one dropped.
        foreach (var row in used.RowsUsed().Skip(1)) // Skip = header row
        {
            var cmd = Val(1, row);
            // Rows with a blank command are dropped here. They are not reported as not-applied, as
            // a blank command from the .txt path would be.
            if (cmd.Length == 0) continue;
            rows.Add((cmd, Val(2, row), Val(3, row), Val(4, row)));
        }
        return rows;
    }

    /// <summary>Snapshot the current mapping for every bake-capable command (drives the Edit grid and Export).</summary>
    public static List<(string Command, string Cat, string Fam, string Typ)> CurrentRows()
    {
        var rows = new List<(string, string, string, string)>();
        foreach (var (cmd, _) in BakeCapableCommands)
        {
            var (c, f, t) = GetMapping(cmd);
            rows.Add((cmd, c, f, t));
        }
        return rows;
    }

    public static void ExportTxt(string path)
    {
        // The header's first cell must stay "Command" for ImportTxt to skip it on re-import.
        var lines = new List<string> { "Command\tCategory\tFamily\tType" };
        foreach (var (cmd, cat, fam, typ) in CurrentRows())
            lines.Add($"{cmd}\t{cat}\t{fam}\t{typ}");
        File.WriteAllLines(path, lines);
    }

    public static void ExportXlsx(string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Revit Mapping");
        ws.Cell(1, 1).Value = "Command";
        ws.Cell(1, 2).Value = "Category";
        ws.Cell(1, 3).Value = "Family";
        ws.Cell(1, 4).Value = "Type";
        // Data starts at row 2 because ImportXlsx drops the first used row as the header.
        var r = 2;
        foreach (var (cmd, cat, fam, typ) in CurrentRows())
        {
            ws.Cell(r, 1).Value = cmd;
            ws.Cell(r, 2).Value = cat;
            ws.Cell(r, 3).Value = fam;
            ws.Cell(r, 4).Value = typ;
            r++;
        }
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }
}
